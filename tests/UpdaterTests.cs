/*
 * Tests Updater against an in-memory package. Package gzips each file as a separate member,
 * appends the members to one byte array and records an Entry for each one. The open delegate given
 * to Updater returns a slice of that array and logs each requested offset, so a test can assert
 * exactly which ranges a run downloaded. Each test uses its own temp root, which Dispose deletes.
 * The tests cover first install, repair of one damaged file, resuming a cut download, and rollback
 * after a failed swap.
 */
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
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder.
        /// </summary>
        readonly string root=Path.Combine(Path.GetTempPath(),"eg-"+Guid.NewGuid().ToString("N"));
        public void Dispose() { if(Directory.Exists(root)) Directory.Delete(root,true); }

        internal static (Entry[] entries,byte[] pack) Package(params (string path,string text)[] files)
        {
            var entries=new List<Entry>(); var pack=new MemoryStream();
            foreach(var (path,text) in files)
            {
                byte[] data=Encoding.UTF8.GetBytes(text); var member=new MemoryStream();
                // leaveOpen keeps member usable after the gzip stream is disposed. Disposing
                // writes the gzip footer before member.Length is read.
                using(var gzip=new GZipStream(member,CompressionMode.Compress,true)) gzip.Write(data,0,data.Length);
                // offset is pack.Length taken before the member is appended, so it points at the
                // member's start: 0 for the first entry, then the first member's compressed length
                // for the second. sha256 is the lowercase hex hash of the uncompressed text.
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
            // After a successful run the .eg-update staging folder is left empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(root,".eg-update")));

            File.WriteAllText(Path.Combine(root,"UnityPlayer.dll"),"broken");
            ranges.Clear();
            new Updater(root,entries,open,CancellationToken.None,null).Run();
            // Only the damaged file's member is downloaded again; the intact files are not
            // fetched.
            Assert.Equal(new[]{entries[1].offset},ranges);
            Assert.Equal("player",File.ReadAllText(Path.Combine(root,"UnityPlayer.dll")));
            Assert.Equal("game",File.ReadAllText(Path.Combine(root,"EasternGambit-1.0.exe")));
        }

        /// <summary>
        /// Serves a range of the package and fails with IOException once cut bytes have been read.
        /// </summary>
        sealed class CutStream : MemoryStream
        {
            /// <summary>
            /// left counts the bytes still allowed. Read caps count at left, so reads stop exactly
            /// at the cut, and the next call throws.
            /// </summary>
            long left;
            public CutStream(byte[] pack,long at,long size,long cut):base(pack,(int)at,(int)size,false) { left=cut; }
            public override int Read(byte[] b,int at,int count)
            {
                if(left<=0) throw new IOException("cut");
                int read=base.Read(b,at,(int)Math.Min(count,left)); left-=read; return read;
            }
        }

        [Fact]
        public void RunResumesACutDownloadFromItsPartFile()
        {
            var (entries,pack)=Package(("EasternGambit-1.0.exe","game"),("UnityPlayer.dll","player"),("Data/a.txt","alpha"));
            // The cut falls 5 bytes into the second member. CutStream receives cut-at: for the
            // first member that is larger than its length, so it is read in full, and for the
            // second it is 5.
            long cut=entries[1].offset+5;
            Assert.Throws<IOException>(()=>new Updater(root,entries,(at,size)=>new CutStream(pack,at,size,cut-at),
                CancellationToken.None,null).Run());
            // The partly downloaded second file leaves exactly one .part file.
            Assert.Single(Directory.GetFiles(Path.Combine(root,".eg-update"),"*.part"));

            var ranges=new List<long>();
            new Updater(root,entries,(at,size)=>{ ranges.Add(at); return new MemoryStream(pack,(int)at,(int)size,false); },
                CancellationToken.None,null).Run();
            // The resumed run asks for the second member from the cut, offset+5, rather than from
            // its start, then fetches the third. The first file is not fetched again.
            Assert.Equal(new[]{cut,entries[2].offset},ranges);
            Assert.Equal("player",File.ReadAllText(Path.Combine(root,"UnityPlayer.dll")));
            Assert.Empty(Directory.GetFiles(Path.Combine(root,".eg-update")));
        }

        [Fact]
        public void AFailedSwapRollsBackAndTheNextRunReusesTheReadyFiles()
        {
            var (entries,pack)=Package(("EasternGambit-1.0.exe","game"),("UnityPlayer.dll","player"),("Data/a.txt","alpha"));
            var ranges=new List<long>();
            Func<long,long,Stream> open=(at,size)=>{ ranges.Add(at); return new MemoryStream(pack,(int)at,(int)size,false); };
            // Existing old copies give the swap files to replace and back up.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root,"Data")).FullName,"a.txt"),"old a");
            File.WriteAllText(Path.Combine(root,"UnityPlayer.dll"),"old player");
            string name;
            // The staging name is the uppercase hex SHA-256 of the entry path, unlike the
            // lowercase content hashes in Package.
            using(var sha=SHA256.Create()) name=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("Data/a.txt"))).Replace("-","");
            // A folder where the second file's backup would go makes its swap fail.
            string blocker=Directory.CreateDirectory(Path.Combine(root,".eg-update",name+".old")).FullName;
            // The swap fails with InvalidDataException. UnityPlayer.dll keeps its old content and
            // the pending marker is removed.
            Assert.Throws<InvalidDataException>(()=>new Updater(root,entries,open,CancellationToken.None,null).Run());
            Assert.Equal("old player",File.ReadAllText(Path.Combine(root,"UnityPlayer.dll")));
            Assert.False(File.Exists(Path.Combine(root,".eg-update","pending")));

            Directory.Delete(blocker);
            ranges.Clear();
            new Updater(root,entries,open,CancellationToken.None,null).Run();
            // No ranges are requested, because the files staged by the failed run are reused.
            Assert.Empty(ranges);
            Assert.Equal("player",File.ReadAllText(Path.Combine(root,"UnityPlayer.dll")));
            Assert.Equal("alpha",File.ReadAllText(Path.Combine(root,"Data","a.txt")));
        }
    }
}
