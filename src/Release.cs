/*
 * Parses a JSON envelope holding a base64 payload and signature, checks the signature against an
 * embedded RSA public key, then deserializes the payload as a Release. It also validates the
 * version, sizes and file table. Any failure leaves the method as an InvalidDataException, so
 * callers handle a single exception type.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace EG
{
    [DataContract]
    sealed class Release
    {
        [DataMember] public int schema;
        [DataMember] public int sequence;
        [DataMember] public string version, notes, exe, pack;
        [DataMember] public long size, download;
        [DataMember] public Entry[] files;
        /// <summary>
        /// Set during Parse from the file entry whose path equals exe exactly; a catalog without
        /// such an entry is rejected.
        /// </summary>
        internal string executableHash;
        /// <summary>
        /// Exactly 64 lowercase hex characters; \z also rejects a trailing newline, which $ would
        /// accept.
        /// </summary>
        static readonly Regex Hex=new Regex("\\A[a-f0-9]{64}\\z");
        internal static T Read<T>(byte[] bytes)
        {
            using(var stream=new MemoryStream(bytes,false))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
        internal static Release Parse(byte[] envelope,int floor)
        {
            try
            {
                var item=Read<Envelope>(envelope);
                byte[] payload=Convert.FromBase64String(item.payload), signature=Convert.FromBase64String(item.signature);
                // The key is ephemeral and not persisted, so verification leaves no key container
                // behind.
                var parameters=new CspParameters(24);
                parameters.Flags=CspProviderFlags.CreateEphemeralKey;
                using(var key=new RSACryptoServiceProvider(parameters))
                {
                    key.PersistKeyInCsp=false;
                    key.ImportParameters(new RSAParameters
                    {
                        Modulus=Convert.FromBase64String(PublisherKey.Modulus),
                        Exponent=Convert.FromBase64String(PublisherKey.Exponent)
                    });
                    // The payload bytes are only deserialized after this check passes.
                    if(!key.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))
                        throw new InvalidDataException("Подпись обновления не подтверждена. Установка остановлена.");
                }
                var release=Read<Release>(payload);
                // The sequence must reach the larger of floor and 600: floor 580 requires 600,
                // floor 700 requires 700.
                if(release.schema!=1||release.sequence<Math.Max(floor,600))
                    throw new InvalidDataException("Версия каталога устарела. Повторите проверку позже.");
                // Version has two to four dot-separated numeric parts, e.g. "1.2.3", and exe must
                // then be "EasternGambit-1.2.3.exe"; sizes are capped at 128 GiB.
                if(!Regex.IsMatch(release.version,"\\A[0-9]{1,5}(\\.[0-9]{1,5}){1,3}\\z")||release.exe!=
                    "EasternGambit-"+release.version+".exe"||!Hex.IsMatch(release.pack)||release.size<=0||
                    release.download<=0||release.size>128L*1024*1024*1024||release.download>128L*1024*1024*1024||
                    release.files.Length<4||release.files.Length>50000||release.notes.Length>10000)
                    throw new FormatException();
                // Paths are compared ignoring case, so two entries differing only in case count as
                // duplicates.
                long offset=0,total=0;var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach(var entry in release.files)
                {
                    // Entries must be contiguous: with compressed sizes 10 and 20, offsets must be
                    // 0 then 10.
                    if(entry.offset!=offset||entry.size<0||entry.compressed<=0||!Hex.IsMatch(entry.sha256)||
                        !paths.Add(entry.path)||entry.path.Length>240||entry.path.Length==0)
                        throw new FormatException();
                    // checked turns a sum overflow into OverflowException, which becomes
                    // InvalidDataException below.
                    offset=checked(offset+entry.compressed);total=checked(total+entry.size);
                    if(entry.path==release.exe)release.executableHash=entry.sha256;
                }
                // For "EasternGambit-1.2.3.exe" this yields "EasternGambit-1.2.3_Data/".
                string data=Path.GetFileNameWithoutExtension(release.exe)+"_Data/";
                // The final offset must equal download and the summed sizes must equal size.
                if(offset!=release.download||total!=release.size||release.executableHash==null||
                    !paths.Contains("UnityPlayer.dll")||!paths.Contains(data+"Managed/Assembly-CSharp.dll")||
                    !paths.Contains(data+"StreamingAssets/online-compatibility.txt"))
                    throw new FormatException();
                return release;
            }
            catch(InvalidDataException)
            {
                // Passes through the signature and sequence errors with their own messages.
                throw;
            }
            catch(Exception exception)
            {
                // Wraps base64, JSON, regex, null-field, overflow and format failures, keeping the
                // cause as InnerException.
                throw new InvalidDataException("Не удалось проверить каталог игры. Повторите проверку.",exception);
            }
        }
    }
}
