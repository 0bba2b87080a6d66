/*
 * Prepares and applies a game update inside one chosen folder on a local disk. The static checks
 * ValidateRoot and IsInstalled vet the folder and every path step through Win32 attributes,
 * refusing reparse points and any mix-up between files and folders. The instance steps feed each
 * other in order: Plan turns the file list into per-file cache paths, Scan hashes what is on disk
 * and returns what must be fetched, Download pulls byte ranges and unpacks them into ready files,
 * Commit swaps them in under a pending marker, and Cleanup removes the cache files the plan owns.
 * All instance steps share one 128 KiB buffer and one progress state, so one instance serves one
 * run at a time.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;

namespace EG
{
    sealed class Updater
    {
        /// <summary>
        /// Marker is the install-marker file and Cache the work folder inside the game folder. Plan
        /// refuses any file-list path whose first segment uses either name.
        /// </summary>
        const string Marker=".eg-install",Cache=".eg-update";

        /// <summary>
        /// 12 MiB, that is 12,582,912 bytes. Larger entries, and any entry with saved partial data,
        /// are fetched one by one through a part file. Smaller fresh entries are grouped into one
        /// range request of at most this size and held in memory.
        /// </summary>
        const long Batch=12L<<20;

        readonly string location;
        readonly Entry[] entries;
        /// <summary>
        /// Called with a byte offset and a length, and returns a stream of the compressed bytes in
        /// that range.
        /// </summary>
        readonly Func<long,long,Stream> openRange;
        readonly CancellationToken cancel;
        /// <summary>
        /// Receives the stage name, the bytes done and the stage total.
        /// </summary>
        readonly Action<string,long,long> progress;

        /// <summary>
        /// Progress state for the current stage, reset by Start and advanced by Advance.
        /// </summary>
        string stage;
        long done,total;
        /// <summary>
        /// Reused by hashing, downloading and unpacking. Its length also caps each single read in
        /// DownloadBuffered.
        /// </summary>
        readonly byte[] buffer=new byte[128<<10];
        readonly Stopwatch timer=new Stopwatch();

        internal Updater(string root,Entry[] entries,Func<long,long,Stream> openRange,
                         CancellationToken cancel,Action<string,long,long> progress)
        {
            location=root;
            this.entries=entries;
            this.openRange=openRange;
            this.cancel=cancel;
            this.progress=progress;
        }

        /// <summary>
        /// Runs every step in order inside the game folder. The marker stays open with no sharing
        /// for the whole run, so a second launcher sees the folder as taken.
        /// </summary>
        internal void Run()
        {
            Folder(location,true);
            string marker=Path.Combine(location,Marker),cache=Path.Combine(location,Cache);
            bool existing=Exists(marker,false);
            using(FileStream file=new FileStream(marker,existing ? FileMode.Open : FileMode.CreateNew,
                                                 FileAccess.ReadWrite,FileShare.None))
            {
                if(existing) CheckMarker(file);
                else { file.Write(Signature,0,Signature.Length); file.Flush(true); }
                Folder(cache,true);
                List<Item> plan=Plan(location,cache),changed=new List<Item>();
                string pending=Path.Combine(cache,"pending");
                List<Item> needed=Scan(plan,changed,Regular(pending));
                Download(needed);
                Commit(plan,changed,pending);
                Cleanup(plan,cache);
            }
        }


        /// <summary>
        /// Rejects one path segment if it is empty, ends in a dot or space, has an invalid
        /// character or '~', or names a DOS device. The device test uses the text before the first
        /// dot, so "nul.txt" and "COM1.log" are refused.
        /// </summary>
        static void Component(string name)
        {
            if(name.Length==0 || name.EndsWith(".",StringComparison.Ordinal)
               || name.EndsWith(" ",StringComparison.Ordinal) || name.IndexOfAny(Invalid)>=0
               || name.IndexOf('~')>=0 || Device.IsMatch(name.Split('.')[0].TrimEnd()))
                throw new InvalidDataException("Недопустимое имя файла или папки: "+name);
        }

        /// <summary>
        /// Returns false only when Win32 reports file-not-found (2) or path-not-found (3). Any
        /// other lookup error throws IOException. A reparse point (0x400) throws, and so does a
        /// mismatch between the directory bit (0x10) and the kind asked for.
        /// </summary>
        static bool Exists(string path,bool directory)
        {
            uint info=GetFileAttributesW(path);
            if(info==uint.MaxValue)
            {
                int error=Marshal.GetLastWin32Error();
                if(error==2 || error==3) return false;
                throw new IOException("Нет доступа к пути: "+path,
                                      new Win32Exception(error));
            }
            if((info&0x400)!=0) throw new InvalidDataException(
                "Нельзя использовать ссылку или точку подключения: "+path);
            if( (info&0x10)!=0 != directory) throw new InvalidDataException(
                "Конфликт файла и папки: "+path);
            return true;
        }

        /// <summary>
        /// Walks from the drive root downward through every ancestor before checking path itself,
        /// so a reparse point anywhere in the chain throws. Without create, the first missing level
        /// makes it return false. The drive root ends the recursion because its parent is null.
        /// </summary>
        static bool Folder(string path,bool create=false)
        {
            string parent=Path.GetDirectoryName(path);
            if(parent!=null && !Folder(parent,create)) return false;
            if(Exists(path,true)) return true;
            if(!create) return false;
            Directory.CreateDirectory(path);
            if(!Exists(path,true)) throw new IOException("Не удалось создать папку: "+path);
            return true;
        }

        /// <summary>
        /// True only for a regular file whose whole parent chain is made of real folders.
        /// </summary>
        static bool Regular(string path)
        {
            return Folder(Path.GetDirectoryName(path)) && Exists(path,false);
        }

        /// <summary>
        /// The marker must match Signature exactly, both in length and in every byte.
        /// </summary>
        static void CheckMarker(Stream file)
        {
            bool same=file.Length==Signature.Length;
            for(int i=0;same && i<Signature.Length;i++) same=file.ReadByte()==Signature[i];
            if(!same) throw new InvalidDataException("В папке уже есть посторонний файл "+Marker+".");
        }

        /// <summary>
        /// Returns the normalized full path or throws with a message for the user. A folder that
        /// does not exist yet passes at once. A folder with a valid marker passes. Otherwise the
        /// folder must hold a game executable, or nothing but the launcher's own two files.
        /// </summary>
        internal static string ValidateRoot(string root)
        {
            if(root==null || string.IsNullOrWhiteSpace(root))
                throw new InvalidDataException("Выберите папку для игры.");
            root=root.Replace('/','\\').TrimEnd('\\');
            // Requires a drive letter, a backslash and at least one more character, so a bare
            // drive root such as "C:\" is refused, as is any path longer than 175 characters.
            if(!Regex.IsMatch(root,@"\A[a-zA-Z]:\\.") || root.Length>175) throw new
                InvalidDataException("Выберите короткий путь к отдельной папке на локальном диске.");
            foreach(string part in root.Substring(3).Split('\\')) Component(part);
            string full=Path.GetFullPath(root);
            // GetFullPath must give back the same text, ignoring case. This refuses paths that
            // Windows would rewrite.
            if(!Names.Equals(root,full)) throw new InvalidDataException(
                "Укажите полный путь без сокращений.");
            DriveInfo drive=new DriveInfo(full.Substring(0,3));
            // && binds before ||, so the drive must be fixed or removable, and it must also be
            // ready.
            if(drive.DriveType!=DriveType.Fixed && drive.DriveType!=DriveType.Removable ||
               !drive.IsReady) throw new InvalidDataException("Укажите доступный локальный диск.");

            if(!Folder(full)) return full;

            string marker=Path.Combine(full,Marker);
            if(Exists(marker,false))
            {
                // A marker that cannot be opened is taken to mean another launcher holds it. A bad
                // signature is an InvalidDataException, which is not caught here and passes
                // through.
                try { using(FileStream file=File.OpenRead(marker)) CheckMarker(file); }
                catch(IOException e) { throw new IOException(
                    "Папка занята. Закройте второй лаунчер.",e); }
                // The result is ignored. The call only throws if Cache is a file or a reparse
                // point.
                Exists(Path.Combine(full,Cache),true);
                return full;
            }

            if(Exists(Path.Combine(full,Cache),true))
                throw new InvalidDataException(
                    "Папка "+Cache+" уже занята. Выберите другую папку для игры.");

            // A regular file named like the game executable accepts the folder at once, even when
            // other entries come before or after it. Any entry other than the two launcher files,
            // or one of them that is not a regular file, sets allowed to false.
            bool allowed=true;
            foreach(string item in Directory.EnumerateFileSystemEntries(full))
            {
                string name=Path.GetFileName(item);
                if(Game.IsMatch(name) && Exists(item,false)) return full;
                if((!Names.Equals(name,"EasternGambit-Launcher.exe") &&
                    !Names.Equals(name,"EasternGambit-Launcher.exe.config")) ||
                   !Exists(item,false)) allowed=false;
            }
            if(!allowed) throw new InvalidDataException(
                "Выберите пустую папку или папку установленной игры Eastern Gambit.");
            return full;
        }

        /// <summary>
        /// Any exception, validation errors included, yields false. A pending marker left in the
        /// cache by an unfinished Commit also makes it false.
        /// </summary>
        internal static bool IsInstalled(string root,string exe)
        {
            try
            {
                if(exe==null || !Game.IsMatch(exe)) return false;
                root=ValidateRoot(root);
                return Regular(Path.Combine(root,exe)) &&
                       !Regular(Path.Combine(root,Cache,"pending"));
            }
            catch(Exception) { return false; }
        }

        /// <summary>
        /// Uppercase hex with no separators. All hash comparisons go through Names, so lowercase
        /// hashes in the list still match.
        /// </summary>
        static string Hex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-","");
        }

        /// <summary>
        /// Checks every entry and builds one Item per entry, in list order. Entries must lie back
        /// to back in the remote archive. For example, compressed sizes 100 and 50 need offsets 0
        /// and 100.
        /// </summary>
        List<Item> Plan(string root,string cache)
        {
            if(entries==null || entries.Length==0)
                throw new InvalidDataException("Список файлов пуст.");
            List<Item> list=new List<Item>(entries.Length);
            HashSet<string> targets=new HashSet<string>(Names),directories=new HashSet<string>(Names);
            long expected=0L;
            using(SHA256 hasher=new SHA256Cng())
            {
                foreach(Entry entry in entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    // 18 bytes is the size of a gzip header plus its trailer, so no valid member
                    // can be shorter. Offsets are checked against a running sum, and checked
                    // arithmetic throws on overflow.
                    if(entry==null || string.IsNullOrEmpty(entry.path) || entry.path.Contains("\\") ||
                       entry.sha256==null || !Regex.IsMatch(entry.sha256,@"\A[0-9a-fA-F]{64}\z") ||
                       entry.compressed<18 || entry.size<0 || entry.offset!=expected)
                        throw new InvalidDataException("Неверная запись в списке файлов игры.");
                    expected=checked(expected+entry.compressed);

                    string[] parts=entry.path.Split('/');
                    if(Names.Equals(parts[0],Marker) || Names.Equals(parts[0],Cache) ||
                       Names.Equals(parts[0],"EasternGambit-Launcher.exe") ||
                       Names.Equals(parts[0],"EasternGambit-Launcher.exe.config"))
                        throw new InvalidDataException("Файл игры совпадает со служебным файлом лаунчера.");
                    string target=root;
                    foreach(string part in parts) { Component(part); target=Path.Combine(target,part); }
                    // 260 and 248 are the Win32 limits for a file path and a folder path.
                    // GetFullPath must leave the target unchanged.
                    if(target.Length>=260 || Path.GetDirectoryName(target).Length>=248 ||
                       !Names.Equals(target,Path.GetFullPath(target)))
                    { throw new InvalidDataException(
                        "Слишком длинный путь. Выберите папку ближе к корню диска."); }
                    // Paths are compared in normalized Unicode and ignoring case, so two spellings
                    // of one name count as the same path. Every ancestor below root goes into
                    // directories. An ancestor that is already a file target throws, and so does a
                    // later file that lands on a known ancestor. For example, with root C:\G,
                    // "a/b" records C:\G\a, so a later entry "a" fails.
                    string unicode=target.Normalize();
                    string parent=Path.GetDirectoryName(unicode);
                    while(parent.Length>root.Length)
                    {
                        if(targets.Contains(parent))
                            throw new InvalidDataException("Файл используется как каталог: "+parent);
                        directories.Add(parent);
                        parent=Path.GetDirectoryName(parent);
                    }
                    if(!targets.Add(unicode) || directories.Contains(unicode))
                       throw new InvalidDataException("Совпадают пути файлов игры: "+entry.path);

                    // Cache names come from the SHA-256 of the list path. The same entry gets the
                    // same .ready, .part and .old names on every run, which is what lets Scan find
                    // leftovers and resume.
                    string name=Hex(hasher.ComputeHash(Encoding.UTF8.GetBytes(entry.path)));
                    string prefix=Path.Combine(cache,name);
                    list.Add(new Item { Entry=entry,Target=target,Ready=prefix+".ready",
                                        Part=prefix+".part",Previous=prefix+".old" });
                }
            }
            return list;
        }

        /// <summary>
        /// Reports the new stage at zero right away.
        /// </summary>
        void Start(string name,long bytes)
        {
            stage=name; done=0; total=bytes; if(progress!=null) progress(stage,done,total);
            timer.Restart();
        }

        /// <summary>
        /// Reports at most about every 80 ms, but always when done reaches total.
        /// </summary>
        void Advance(long count)
        {
            done+=count;
            if(timer.ElapsedMilliseconds >= 80 || done==total)
            {
                if(progress!=null) progress(stage,done,total);
                timer.Restart();
            }
        }

        /// <summary>
        /// Returns false for a missing path without reading it. Otherwise it hashes the whole file
        /// and compares the result with the entry. report decides whether the bytes read count
        /// toward progress.
        /// </summary>
        bool Matches(Item item,string path,bool report)
        {
            Entry entry=item.Entry;
            if(!Regular(path)) return false;
            using(FileStream file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,
                                                 buffer.Length,FileOptions.SequentialScan))
            using(SHA256 hasher=new SHA256Cng())
            {
                // A wrong size returns before any bytes are read, so such a check adds nothing to
                // progress.
                if(file.Length!=entry.size) return false;
                for(int count;(count=file.Read(buffer,0,buffer.Length))>0;)
                {
                    cancel.ThrowIfCancellationRequested();
                    hasher.TransformBlock(buffer,0,count,null,0);
                    if(report) Advance(count);
                }
                hasher.TransformFinalBlock(buffer,0,0);
                return Names.Equals(Hex(hasher.Hash),entry.sha256);
            }
        }

        /// <summary>
        /// Deletes only a regular file. A folder or reparse point at that path throws through
        /// Regular.
        /// </summary>
        static void RemoveOwned(string path)
        {
            if(Regular(path)) File.Delete(path);
        }

        /// <summary>
        /// Progress counts each entry's size exactly once. Every mismatched target goes to changed.
        /// Only items with no usable ready file, and no reusable backup, go to needed. The method
        /// then checks the drive for free space.
        /// </summary>
        List<Item> Scan(List<Item> plan,List<Item> changed,bool interrupted)
        {
            long bytes=0L;
            foreach(Item item in plan) bytes=checked(bytes+item.Entry.size);
            Start("Проверка файлов",bytes);
            List<Item> needed=new List<Item>();
            long required=0L,pending=0L;
            foreach(Item item in plan)
            {
                cancel.ThrowIfCancellationRequested();
                long before=done;
                if(!Matches(item,item.Target,true))
                {
                    item.Changed=true;
                    changed.Add(item);
                    // The ready file's bytes count toward progress only if checking the target
                    // read nothing. This stops a file from being counted twice.
                    if(!Matches(item,item.Ready,done==before))
                    {
                        RemoveOwned(item.Ready);
                        // After an interrupted commit, a backup that already matches the entry
                        // becomes the ready file. continue skips the final Advance, because
                        // whichever check matched has already counted the bytes.
                        if(interrupted && Matches(item,item.Previous,done==before))
                            { Move(item.Previous,item.Ready); continue; }
                        long compressed=item.Entry.compressed;
                        if(Regular(item.Part))
                        {
                            item.Saved=new FileInfo(item.Part).Length;
                            // A part file that is empty or longer than the compressed size is
                            // discarded. One exactly as long is kept: DownloadToDisk then
                            // downloads nothing and only unpacks it.
                            if(item.Saved==0 || item.Saved>compressed)
                               { RemoveOwned(item.Part); item.Saved=0; }
                        }
                        // Only the largest part file still to be written counts, because
                        // DownloadToDisk deletes each part file after unpacking it.
                        if(compressed>Batch || item.Saved>0)
                            pending=Math.Max(pending,compressed-item.Saved);
                        // Each file also gets 4 KiB of slack. For example, files of 1,048,576 and
                        // 20,971,520 bytes, the second with 15,728,640 compressed, need 22,028,288
                        // + 15,728,640 = 37,756,928 bytes, reported as 37 MB.
                        required=checked(required+item.Entry.size+(4L<<10));
                        needed.Add(item);
                    }
                }
                // Counts skipped or unread items so that the stage total is still reached.
                if(done==before) Advance(item.Entry.size);
            }
            required=checked(required+pending);
            if(required>0 && new DriveInfo(Path.GetPathRoot(plan[0].Target)).AvailableFreeSpace<required)
                throw new IOException("Недостаточно места. Для обновления требуется "+
                    Math.Ceiling(required/(1024.0*1024)).ToString("N0")+" МБ свободного места.");
            return needed;
        }

        /// <summary>
        /// Writes the ready file with CreateNew, so an existing ready file makes it fail. The cache
        /// folder must already exist. Decompression stops as soon as the output would grow past the
        /// entry size.
        /// </summary>
        void Unpack(Item item,Stream stream)
        {
            cancel.ThrowIfCancellationRequested();
            Entry entry=item.Entry;
            if(!Folder(Path.GetDirectoryName(item.Ready))) throw new IOException("Папка загрузки недоступна.");
            using(GZipStream gzip=new GZipStream(stream,CompressionMode.Decompress,true))
            using(FileStream output=new FileStream(item.Ready,FileMode.CreateNew,FileAccess.Write,
                                                   FileShare.None,buffer.Length))
            using(SHA256 hasher=new SHA256Cng())
            {
                long remaining=entry.size;
                for(int count;(count=gzip.Read(buffer,0,buffer.Length))!=0;)
                {
                    cancel.ThrowIfCancellationRequested();
                    remaining-=count;
                    if(remaining<0) throw new InvalidDataException("Превышен размер файла: "+entry.path);
                    hasher.TransformBlock(buffer,0,count,null,0);
                    output.Write(buffer,0,count);
                }
                hasher.TransformFinalBlock(buffer,0,0);
                // The input must be used up exactly, the output must match the size exactly, and
                // the hash must match. Any failure leaves a partial ready file for the caller to
                // remove.
                if(remaining!=0 || stream.Position!=entry.compressed ||
                   !Names.Equals(Hex(hasher.Hash),entry.sha256))
                    throw new InvalidDataException("Проверка SHA-256 или размера не пройдена: "+entry.path);
            }
        }

        /// <summary>
        /// Appends the missing range to the part file, then unpacks from it. If unpacking fails
        /// after a resume, the saved bytes may be bad: the total grows by the full compressed size
        /// and the loop downloads the file once more from zero. A second failure is rethrown,
        /// because resume is then false.
        /// </summary>
        void DownloadToDisk(Item item)
        {
            Entry entry=item.Entry;
            for(;;)
            {
                cancel.ThrowIfCancellationRequested();
                bool resume=item.Saved>0;
                bool unpacking=false;
                // A fresh download must not reuse old bytes.
                if(Regular(item.Part) && !resume) File.Delete(item.Part);
                try
                {
                    using(FileStream part=new FileStream(item.Part,resume ? FileMode.Open : FileMode.CreateNew,
                                                         FileAccess.ReadWrite,FileShare.None,buffer.Length))
                    {
                        // The part file must be exactly as long as Scan recorded and have a single
                        // hard link, or it is refused.
                        if(part.Length!=item.Saved ||
                           !GetFileInformationByHandle(part.SafeFileHandle,out var info) ||
                           info.links!=1)
                            throw new IOException("Файл временной загрузки недоступен или используется другим приложением.");
                        long left=entry.compressed-item.Saved;
                        part.Position=item.Saved;
                        if(left>0) using(Stream response=openRange(entry.offset+item.Saved,left))
                        {
                            while(left>0)
                            {
                                cancel.ThrowIfCancellationRequested();
                                int count=response.Read(buffer,0,(int)Math.Min(left,buffer.Length));
                                if(count<=0) throw new EndOfStreamException(
                                    "Загрузка прервалась. Повторите попытку.");
                                part.Write(buffer,0,count);
                                left-=count;
                                Advance(count);
                            }
                        }
                        part.Position=0;
                        // Set just before Unpack, so the catch below handles only bad unpacked data,
                        // not download or file errors.
                        unpacking=true;
                        Unpack(item,part);
                    }
                }
                catch(InvalidDataException) when(unpacking)
                {
                    RemoveOwned(item.Ready); RemoveOwned(item.Part);
                    if(!resume) throw;
                    total=checked(total+entry.compressed);
                    item.Saved=0;
                    continue;
                }
                break;
            }
            RemoveOwned(item.Part);
        }

        /// <summary>
        /// Reads exactly one entry's compressed bytes from a response that is shared with the
        /// entries around it. Reading no more keeps the stream lined up for the next entry. The
        /// bytes are then unpacked from memory.
        /// </summary>
        void DownloadBuffered(Item item,Stream response,byte[] member)
        {
            int needed=checked((int)item.Entry.compressed),count=0;
            try
            {
                while(count<needed)
                {
                    cancel.ThrowIfCancellationRequested();
                    int read=response.Read(member,count,Math.Min(needed-count,buffer.Length));
                    if(read<=0) throw new EndOfStreamException(
                        "Загрузка прервалась. Повторите попытку.");
                    count+=read;
                    Advance(read);
                }
                using(MemoryStream data=new MemoryStream(member,0,count,false)) Unpack(item,data);
            }
            catch(Exception) when(count!=0 && (count<needed || cancel.IsCancellationRequested))
            {
                if(Folder(Path.GetDirectoryName(item.Part)))
                    using(FileStream part=new FileStream(item.Part,FileMode.CreateNew,
                                                         FileAccess.Write,FileShare.None))
                        part.Write(member,0,count);
                throw;
            }
        }

        /// <summary>
        /// needed is in list order, so its offsets ascend and any gap means an entry was skipped.
        /// </summary>
        void Download(List<Item> needed)
        {
            if(needed.Count==0) return;
            long required=0L;
            int maximum=0;
            foreach(Item item in needed)
            {
                required=checked(required+item.Entry.compressed-item.Saved);
                // member is sized once for the largest entry that will be held in memory. The cast
                // is in range because such entries are at most Batch.
                if(item.Entry.compressed<=Batch && item.Saved==0)
                    maximum=Math.Max(maximum,(int)item.Entry.compressed);
            }
            byte[] member=new byte[maximum];
            Start("Загрузка",required);
            for(int index=0;index<needed.Count;)
            {
                cancel.ThrowIfCancellationRequested();
                Entry first=needed[index].Entry;
                if(first.compressed>Batch || needed[index].Saved>0)
                    DownloadToDisk(needed[index++]);
                else
                {
                    long length=first.compressed;
                    int end=index+1;
                    // Groups the following fresh entries while they touch the previous one and the
                    // total stays within Batch. For example, 4 MiB plus 6 MiB gives 10 MiB, and a
                    // next 3 MiB entry exceeds the 2 MiB left, so it starts a new request.
                    while(end<needed.Count && needed[end].Saved==0 &&
                          needed[end].Entry.offset==first.offset+length &&
                          needed[end].Entry.compressed<=Batch-length)
                        length+=needed[end++].Entry.compressed;
                    using(Stream response=openRange(first.offset,length))
                        while(index<end) DownloadBuffered(needed[index++],response,member);
                }
            }
        }

        /// <summary>
        /// Refuses to move unless the source is a regular file and nothing exists at the
        /// destination.
        /// </summary>
        static void Move(string from,string to)
        {
            if(!Regular(from) || Regular(to))
                throw new IOException("Файлы изменились во время установки. Повторите проверку.");
            File.Move(from,to);
        }

        /// <summary>
        /// The pending file marks a swap in progress, so IsInstalled reports false until it is
        /// removed. Unchanged files are hashed again, and progress covers every entry.
        /// </summary>
        void Commit(List<Item> plan,List<Item> changed,string pending)
        {
            bool marked=Regular(pending);
            if(changed.Count==0)
            {
                if(marked) RemoveOwned(pending);
                return;
            }
            long bytes=0L;
            foreach(Item item in plan) bytes=checked(bytes+item.Entry.size);
            Start("Установка",bytes);
            cancel.ThrowIfCancellationRequested();
            // An existing marker from an interrupted run is kept, and the rollback below leaves it
            // in place.
            if(!marked) using(File.Open(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { }
            try
            {
                foreach(Item item in plan)
                {
                    cancel.ThrowIfCancellationRequested();
                    if(!item.Changed)
                    {
                        if(!Matches(item,item.Target,true))
                            throw new InvalidDataException(
                                "Файл изменился во время загрузки. Повторите проверку: "+item.Entry.path);
                        continue;
                    }
                    if(!Matches(item,item.Ready,false))
                        throw new InvalidDataException("Во время установки изменился файл: "+item.Entry.path);
                    Folder(Path.GetDirectoryName(item.Target),true);
                    if(Regular(item.Target))
                    {
                        // If the usual backup name is already taken, for example by a backup
                        // reused from an earlier run, a random .old name in the cache is used.
                        string backup=Regular(item.Previous)
                            ? Path.Combine(Path.GetDirectoryName(item.Previous),
                                           Guid.NewGuid().ToString("N")+".old")
                            : item.Previous;
                        Move(item.Target,backup);
                        // Backup is recorded right after the first move and Placed right after the
                        // second. The rollback can then undo exactly the steps that were done.
                        item.Backup=backup;
                    }
                    Move(item.Ready,item.Target);
                    item.Placed=true;
                    Advance(item.Entry.size);
                }
                cancel.ThrowIfCancellationRequested();
                RemoveOwned(pending);
            }
            catch(Exception error)
            {
                Exception revert=null;
                // Undoes changed items in reverse. A swapped-in file goes back to its ready path,
                // and its backup goes back to the target. It keeps going past errors and keeps
                // only the last one.
                for(int index=changed.Count-1;index>=0;index--)
                {
                    Item item=changed[index];
                    try
                    {
                        if(item.Placed) Move(item.Target,item.Ready);
                        if(item.Backup!=null) Move(item.Backup,item.Target);
                    }
                    catch(Exception repair) { revert=repair; }
                }
                // A failed rollback is reported together with the original error.
                if(revert!=null) throw new IOException(
                    "Не удалось завершить откат. Закройте игру и повторите проверку.",
                    new AggregateException(error,revert));
                // Removes the marker only if this run created it.
                if(!marked) RemoveOwned(pending);
                throw;
            }
        }

        /// <summary>
        /// Deletes only cache files whose names this plan produced. Other files in the cache stay.
        /// Errors on single files and on the whole pass are ignored.
        /// </summary>
        static void Cleanup(List<Item> plan,string cache)
        {
            try
            {
                if(!Folder(cache)) return;
                HashSet<string> owned=new HashSet<string>(Names);
                foreach(Item item in plan)
                {
                    owned.Add(item.Ready);
                    owned.Add(item.Part);
                    owned.Add(item.Previous);
                    if(item.Backup!=null) owned.Add(item.Backup);
                }
                foreach(string item in Directory.EnumerateFiles(cache))
                    if(owned.Contains(item))
                        try { RemoveOwned(item); }
                        catch(IOException) { }
                        catch(UnauthorizedAccessException) { }
                        catch(InvalidDataException) { }
            }
            catch(IOException) { }
            catch(UnauthorizedAccessException) { }
            catch(InvalidDataException) { }
        }

        /// <summary>
        /// The exact content a valid marker file must have.
        /// </summary>
        static readonly byte[] Signature=Encoding.ASCII.GetBytes("EasternGambit Windows installation v1\n");
        /// <summary>
        /// Ordinal and case-insensitive comparison, used for every path, name and hash comparison
        /// and in every set.
        /// </summary>
        static readonly StringComparer Names=StringComparer.OrdinalIgnoreCase;
        static readonly char[] Invalid=Path.GetInvalidFileNameChars();
        /// <summary>
        /// Reserved device names, including COM and LPT with superscript digits.
        /// </summary>
        static readonly Regex Device=new Regex(@"\A(?:CON|AUX|PRN|NUL|CLOCK\$|CONIN\$|CONOUT\$|(?:COM|LPT)[0-9¹²³])\z",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts two to four dot-separated numbers, for example "EasternGambit-1.2.exe" or
        /// "EasternGambit-1.2.3.4.exe", but not "EasternGambit-1.exe".
        /// </summary>
        static readonly Regex Game=new Regex(@"\AEasternGambit-[0-9]+(?:\.[0-9]+){1,3}\.exe\z",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
        /// <summary>
        /// Per-entry state passed from Plan through Scan, Download, Commit and Cleanup. Saved holds
        /// the bytes already in the part file, and Backup holds the backup path actually used.
        /// </summary>
        sealed class Item
        {
            internal Entry Entry;
            internal string Target,Ready,Part,Previous,Backup;
            internal bool Changed,Placed;
            internal long Saved;
        }

        /// <summary>
        /// SetLastError lets Exists read the Win32 error code.
        /// </summary>
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
        static extern uint GetFileAttributesW(string path);

        /// <summary>
        /// Field order follows BY_HANDLE_FILE_INFORMATION. Only links is read.
        /// </summary>
        struct FileInfoByHandle
        {
            internal uint attributes,creationLow,creationHigh,accessLow,accessHigh,writeLow,writeHigh;
            internal uint volume,sizeHigh,sizeLow,links,indexHigh,indexLow;
        }
        [DllImport("kernel32.dll",SetLastError=true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle handle,out FileInfoByHandle info);
    }

    /// <summary>
    /// A publisher public key kept as Base64 modulus and exponent constants.
    /// </summary>
    static class PublisherKey
    {
        internal const string Modulus="wPo2QzXRfTYHek8ykHpC6HBux1OJWLJrJ3/KcEfsYfcrwkybvgIzee9tUwUJtVdg6uQhC9x244tDuNxpIojc34t5GrPuHpR1ear8h1asDR1nCgOVdU60BJ0A5tJaVWZfn5v9de5ZpynhlqGKxxD71Ai7g7RCOrJ+WN66UZVm2EA8IbvdEbskxJga7tsHHjmfPPI7DMlZ/JHChQutS94cNKOHKUGZj5hGY0n1uvtXAwvynandBxY7U+MCA15seFaXJzXL8qqTKYh991gLWmBzyqwDkrgXfdgayIHGQvO8OSGFt3WUw/8iiE/tM0qLElUj2Bsxl7yP1GhkEst4BYxrCUdMlv6kn+BYJH8qEvxB3v/STll47EiOZduWLHTN6z0Rab7ZfZimn9MPoHJ6XtCIPADBLj6+4O8G8KVkQ45eJOINqKesGZ9AVPo9QD6U6YR/JiCfY5KONE+vqIrEYadrPGwmsWNN2qxm8WH2GDCEAm655tdUeOsRFSa4rm9BgVZ/";
        internal const string Exponent="AQAB";
    }
}
