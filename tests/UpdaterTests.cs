using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace EG.Tests
{
    public class UpdaterTests : IDisposable
    {
        readonly string root=Path.Combine(Path.GetTempPath(),"eg-"+Guid.NewGuid().ToString("N"));
        public void Dispose() { if(Directory.Exists(root)) Directory.Delete(root,true); }

        internal static (Entry[] entries,byte[] pack) Package(params (string path,string text)[] files)
        {
            var entries=new List<Entry>(); var pack=new MemoryStream();
            foreach(var (path,text) in files)
            {
                byte[] data=Encoding.UTF8.GetBytes(text); var member=new MemoryStream();
                using(var gzip=new GZipStream(member,CompressionMode.Compress,true)) gzip.Write(data,0,data.Length);
                using(var sha=SHA256.Create())
                    entries.Add(new Entry{path=path,size=data.Length,offset=pack.Length,compressed=member.Length,
                        sha256=BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant()});
                member.WriteTo(pack);
            }
            return (entries.ToArray(),pack.ToArray());
        }

        [Fact]
        public void RunInstallsThenRepairsOnlyTheDamagedFile()
        {
            var (entries,pack)=Package(("EasternGambit-1.0.exe","game"),("UnityPlayer.dll","player"),("Data/a.txt","alpha"));
            var ranges=new List<long>();
            Func<long,long,Stream> open=(at,size)=>{ ranges.Add(at); return new MemoryStream(pack,(int)at,(int)size,false); };
            new Updater(root,entries,open,CancellationToken.None,null).Run();
            Assert.Equal("alpha",File.ReadAllText(Path.Combine(root,"Data","a.txt")));
            Assert.Equal("EasternGambit Windows installation v1\n",File.ReadAllText(Path.Combine(root,".eg-install")));
            Assert.Empty(Directory.GetFiles(Path.Combine(root,".eg-update")));

            File.WriteAllText(Path.Combine(root,"UnityPlayer.dll"),"broken");
            ranges.Clear();
            new Updater(root,entries,open,CancellationToken.None,null).Run();
            Assert.Equal(new[]{entries[1].offset},ranges);
            Assert.Equal("player",File.ReadAllText(Path.Combine(root,"UnityPlayer.dll")));
            Assert.Equal("game",File.ReadAllText(Path.Combine(root,"EasternGambit-1.0.exe")));
        }
    }
}
