/*
 * Does the application's file-system work: it creates and renames folders and files, copies, moves
 * and deletes them on worker threads, counts files, and lists files, directories and drives with
 * optional media filtering. One shared instance is reached through Instance or GetFileManager.
 * CopyAsync and MoveAsync both run copy, which sends each path to copyFile or copyDirectory. Each
 * operation has one FileOperationData holding the total, the processed count and the last target
 * path; each file step raises onProgressChanged, and the worker thread ends by raising
 * onProgressCompleted. Listing overloads without a path read Global.CurrentPath. Each Get...Async
 * overload runs the synchronous listing on a background thread and passes the result, tagged with
 * the caller's objectId, to the matching completed event.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Branevan.Localization;
using Branevan.Models;
using Branevan.Utils;
using Branevan.Dialogs;
using Branevan.Extensions;

namespace Branevan.Managers
{
    /// <summary>
    /// FileManager descreve um gerenciador de arquivos responsável por copiar, mover, deletar e criar novos arquivos e diretorios.
    /// </summary>
    public class FileManager
    {
        #region consants & private fields

        /// <summary>
        /// Created when the type is initialized. The constructor is private, so this field holds
        /// the only instance that callers can obtain.
        /// </summary>
        private static FileManager instance = new FileManager();

        #endregion

        #region events & delegates
        /// <summary>
        /// Raised by CopyAsync, MoveAsync and DeleteAsync from inside their worker threads, so
        /// handlers run on that thread and not on the thread that started the operation.
        /// </summary>
        public event ProgressChanged onProgressChanged;
        /// <summary>
        /// Raised once at the end of a copy, move or delete worker thread. It reports 100 percent
        /// and TotalFiles as processed.
        /// </summary>
        public event ProgressCompleted onProgressCompleted;
        /// <summary>
        /// Raised from a background thread by both CountFilesAsync overloads. The count is paired
        /// with the caller's objectId in TransactionID.
        /// </summary>
        public event OnGetFilesCompleted CountFilesCompleted;
        /// <summary>
        /// Shared by GetFilesAsync, GetFilesFromSelectionAsync and every photo, video and media
        /// async overload, so a handler tells requests apart only by TransactionID.
        /// </summary>
        public event OnGetFilesCompleted GetFilesCompleted;
        /// <summary>
        /// Raised from a background thread by GetDirectoriesAsync with the listed directories and
        /// the caller's objectId.
        /// </summary>
        public event OnGetDirectoriesCompleted GetDirectoriesCompleted;
        /// <summary>
        /// Raised from a background thread by GetDrivesAsync with the ready drives and the caller's
        /// objectId.
        /// </summary>
        public event OnGetDrivesCompleted GetDrivesCompleted;

        #endregion

        #region Singleton

        /// <summary>
        /// Private so that no code outside the class can create a second manager alongside the
        /// shared instance.
        /// </summary>
        private FileManager()
        {
        }

        /// <summary>
        /// Returns the same object as the Instance property.
        /// </summary>
        public static FileManager GetFileManager()
        {
            return FileManager.instance;
        }

        /// <summary>
        /// Returns the same object as GetFileManager.
        /// </summary>
        public static FileManager Instance { get { return instance; } }

        #endregion

        #region File Methods

        #region CreateFolder
        /// <summary>
        /// Creates the folder inside Global.CurrentPath, as read at the moment of the call.
        /// </summary>
        public bool CreateFolder(string folderName)
        {
            return CreateFolder(Global.CurrentPath, folderName);
        }

        /// <summary>
        /// Returns false on any exception instead of throwing. Directory.CreateDirectory does not
        /// fail when the folder already exists, so an existing name still returns true.
        /// </summary>
        public bool CreateFolder(string path, string folderName)
        {
            try
            {
                // Called before the directory is created, so it runs even when the creation then
                // fails. If it throws, the method returns false and no folder is created.
                EventManager.Instance.NewFolder();
                Directory.CreateDirectory(Path.Combine(path, folderName));
                return true;
            }
            catch { return false; }
        }

        #endregion

        #region RenameFolder

        /// <summary>
        /// Renomeia um diretorio para o nome passado por parametro
        /// </summary>
        /// <param name="folderPath">Path do diretorio</param>
        /// <param name="newName">novo nome do diretorio</param>
        /// <returns>Retorna true se operação completa com sucesso e false caso contrario</returns>
        public bool RenameFolder(string folderPath, string newName)
        {
            try
            {
                // Keeps everything up to and including the last backslash. For example,
                // "C:\\Fotos\\Viagem" gives "C:\\Fotos\\", and renaming to "Praia" targets
                // "C:\\Fotos\\Praia". With no backslash, LastIndexOf returns -1, so the prefix is
                // empty and the new name is resolved against the process's current directory.
                string parentFolder = folderPath.Substring(0, folderPath.LastIndexOf('\\') + 1);
                Directory.Move(folderPath, Path.Combine(parentFolder, newName));
                return true;
            }
            catch (IOException ex)
            {
                // IOException, such as a target name that is already taken, shows a localized
                // error dialog. Any other exception falls to the empty catch and the method
                // returns false without a message.
                MessageDialog.ShowError(App.Instance.FindString(LocalMessages.DirectoryRenameError), ex.Message);
            }
            catch { }
            return false;
        }

        #endregion

        #region RenameFile

        /// <summary>
        /// Renomeia um arquivo para o nome passado por parametro
        /// </summary>
        /// <param name="filePath">Path do arquivo</param>
        /// <param name="newName">novo nome do arquivo</param>
        /// <returns>Retorna true se operação completa com sucesso e false caso contrario</returns>
        public bool RenameFile(string filePath, string newName)
        {
            try
            {
                // The parent prefix is cut at the last backslash in the same way as in
                // RenameFolder.
                string parentFolder = filePath.Substring(0, filePath.LastIndexOf('\\') + 1);
                // The original extension is always appended to newName. "C:\\Fotos\\a.jpg" renamed
                // to "b" becomes "C:\\Fotos\\b.jpg", and a newName of "b.jpg" would become
                // "b.jpg.jpg".
                Directory.Move(filePath, Path.Combine(parentFolder, newName + Path.GetExtension(filePath)));
                return true;
            }
            catch (IOException ex)
            {
                // Uses the same localized directory-rename message that RenameFolder uses, and
                // returns false after the dialog closes.
                MessageDialog.ShowError(App.Instance.FindString(LocalMessages.DirectoryRenameError), ex.Message);
            }
            catch { }
            return false;
        }

        #endregion

        #region CanCopy

        /// <summary>
        /// retorna true se PODE copiar os arquivos e diretorios, ou seja, se o nome dos arquivos OU diretorios nao existe no diretorio de destino
        /// </summary>
        /// <param name="paths">Uma lista com paths para copiar</param>
        /// <param name="path">diretorio de destino</param>
        /// <param name="picturesOnly">verifica se os itens na lista são apenas imagens</param>
        /// <returns>retorna false se nao pode copiar</returns>
        /// 
        public bool CanCopy(string[] paths, string path, bool picturesOnly)
        {
            // Returns false at the first item whose name, or whose contents, would collide at the
            // destination. Paths that are neither an existing file nor an existing directory are
            // ignored, and an empty array yields true.
            foreach (string item in paths)
                if ((Directory.Exists(item) && !CanCopyDirectory(item, path, picturesOnly)) ||
                    File.Exists(item) && !CanCopyFile(item, path))
                    return false;
            return true;
        }

        /// <summary>
        /// Checks only the file's own name directly inside destination. The name chosen later by
        /// FindNextAvaiableFileName is not considered.
        /// </summary>
        public bool CanCopyFile(string sourceFile, string destination)
        {
            FileInfo file = new FileInfo(sourceFile);
            return !File.Exists(Path.Combine(destination, file.Name));
        }

        public bool CanCopyDirectory(string directory, string destination, bool picturesOnly)
        {
            DirectoryInfo dir = new DirectoryInfo(directory);
            // A folder of the same name already at the destination blocks the copy at once, before
            // any files are scanned.
            if (Directory.Exists(Path.Combine(destination, dir.Name)))
                return false;

            // Removes the directory's name from its path to leave the parent prefix. For example,
            // "C:\\Fotos\\Viagem" gives "C:\\Fotos\\", so files can be mapped relative to the
            // parent.
            string replaceStr = directory.Replace(dir.Name, "");
            List<FileData> files = null;
            // With picturesOnly set, only files that ImageUtils accepts as pictures are checked.
            // Both listings skip hidden files.
            if (picturesOnly)
                files = GetPhotos("*.*", directory, SearchOption.AllDirectories);
            else
                files = GetFiles("*.*", directory, SearchOption.AllDirectories);

            foreach (FileData file in files)
            {
                // Rebuilds each file's place under destination. "C:\\Fotos\\Viagem\\a.jpg" minus
                // "C:\\Fotos\\" is "Viagem\\a.jpg", which under "D:\\Backup" gives
                // "D:\\Backup\\Viagem\\a.jpg".
                string tempPath = Path.Combine(destination, file.Path.Replace(replaceStr, ""));
                if (File.Exists(tempPath))
                    return false;
            }
            return true;
        }

        #endregion

        #region MoveAsync (rename)
        /// <summary>
        /// Counts the files on the calling thread, then starts a foreground worker thread and
        /// returns it so the caller can join it. A move uses the same copy routine as CopyAsync;
        /// only Mode differs.
        /// </summary>
        public Thread MoveAsync(string[] paths, string destination, bool overwrite)
        {
            // monta os dados do parametro da operação
            FileOperationData data = new FileOperationData();
            // CountFiles counts every file beneath each directory, hidden files included. This
            // count becomes the denominator for the progress percentage.
            data.TotalFiles = CountFiles(paths);
            data.ProcessedFiles = 0;
            data.Mode = FileOperationMode.MOVE;

            // cria uma nova thread com a função 'copy'
            Thread thread = new Thread(() =>
            {
                copy(paths, destination, overwrite, data);
                // Runs only if copy returns without throwing. It reports TotalFiles and the last
                // target path written into data.
                fireProgressCompleted(data.TotalFiles, data.LastFile);
            });
            thread.Start();
            return thread;
        }
        #endregion

        #region CopyAsync
        /// <summary>
        /// Same sequence as MoveAsync, but the COPY mode leaves the sources in place.
        /// </summary>
        public Thread CopyAsync(string[] paths, string destination, bool overwrite)
        {
            // monta os dados do parametro da operação
            FileOperationData data = new FileOperationData();
            // The total is computed before the thread starts, so files that appear later are not
            // part of the percentage.
            data.TotalFiles = CountFiles(paths);
            data.ProcessedFiles = 0;
            data.Mode = FileOperationMode.COPY;

            // cria uma nova thread com a função 'copy'
            Thread thread = new Thread(() =>
            {
                copy(paths, destination, overwrite, data);
                fireProgressCompleted(data.TotalFiles, data.LastFile);
            });
            thread.Start();
            return thread;
        }
        #endregion

        #region CopyAsync & MoveAsync auxiliar method
        /// <summary>
        /// Directory.Exists is tested before File.Exists, and a path that is neither is skipped
        /// without a progress step. No exception is caught here, so a failing item stops the loop
        /// and the caller's completion event is not raised.
        /// </summary>
        private void copy(string[] paths, string destination, bool overwrite, FileOperationData data)
        {
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                    copyDirectory(path, destination, overwrite, data);
                if (File.Exists(path))
                    copyFile(path, destination, overwrite, data);
            }
        }
        #endregion

        #region copyFile
        private void copyFile(string sourceFile, string destination, bool overwrite, FileOperationData data = null)
        {
            FileInfo file = new FileInfo(sourceFile);
            // With overwrite set, the target keeps the source name. Otherwise
            // FindNextAvaiableFileName picks a free name: if "foto.jpg" exists, the target is
            // "foto_0.jpg", then "foto_1.jpg".
            string targetPath = Path.Combine(destination, file.Name);
            if (!overwrite)
                targetPath = FindNextAvaiableFileName(file.Name, destination);

            //se o proprio arquivo tiver o mesmo nome do destino, nao copia.
            if (sourceFile != targetPath)
            {
                // A null data is treated as a plain copy. The comparison above can only match when
                // overwrite is set, because without it the chosen name is one that does not exist
                // while the source does.
                if (data == null || data.Mode == FileOperationMode.COPY)
                    File.Copy(sourceFile, targetPath, overwrite);
                else if (data.Mode == FileOperationMode.MOVE)
                {
                    // File.Move fails when the target exists, so with overwrite set the existing
                    // target is deleted first. Without overwrite the target is already a fresh
                    // name.
                    if (File.Exists(targetPath))
                        if (overwrite)
                            File.Delete(targetPath);

                    File.Move(sourceFile, targetPath);
                }
            }

            // The progress step counts even when the file was skipped because source and target
            // were the same. This keeps ProcessedFiles in line with the total from CountFiles.
            if (data != null)
            {
                data.ProcessedFiles++;
                data.LastFile = targetPath;
                fireProgressChanged(data.TotalFiles, data.ProcessedFiles, targetPath);
            }
        }
        #endregion

        #region CopyFolder
        /// <summary>
        /// Copies or moves one directory into destination. The folder tree is built first, and then
        /// each listed file is placed at the same relative position under the new root.
        /// </summary>
        private void copyDirectory(string sourceDirectory, string destination, bool overwrite, FileOperationData data = null)
        {
            // The source path plus a backslash is the prefix stripped from each file path to get
            // its path relative to the source directory.
            string replacePathStr = sourceDirectory + '\\';
            List<FileData> files = null;

            // a move takes every file, hidden ones too, or none: its source folder is deleted after it
            files = data.Mode == FileOperationMode.MOVE ? Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories).Select(f => new FileData(f)).ToList() : GetFiles("*.*", sourceDirectory, SearchOption.AllDirectories);

            // Creates the root and every subfolder, empty ones included, before any file is
            // written. The returned root may carry a suffix such as "Viagem_0" when overwrite is
            // off.
            string targetDir = copyDirectoryTree(sourceDirectory, destination, overwrite, data);
            foreach (FileData file in files)
            {
                // For source "C:\\Fotos\\Viagem" and file "C:\\Fotos\\Viagem\\dia1\\a.jpg" with
                // root "D:\\Viagem", this gives "D:\\Viagem\\dia1\\a.jpg".
                string folder = Path.Combine(targetDir, file.Path.Replace(replacePathStr, ""));
                // folder is already a rooted path, and Path.Combine returns a rooted second
                // argument unchanged, so targetPath equals folder.
                string targetPath = Path.Combine(targetDir, folder);
                // FindNextAvaiableFileName again combines to the same full path and inserts the
                // suffix before its last dot. "D:\\Viagem\\dia1\\a.jpg", if taken, becomes
                // "D:\\Viagem\\dia1\\a_0.jpg".
                if (!overwrite)
                    targetPath = FindNextAvaiableFileName(folder, targetDir);

                // The file's parent folder, with a trailing backslash. copyDirectoryTree normally
                // created it already, and CreateDirectory runs only when it is missing.
                string folderTemp = folder.Substring(0, folder.LastIndexOf('\\') + 1);
                if (!Directory.Exists(folderTemp))
                    Directory.CreateDirectory(folderTemp);

                // Files that already sit at their target are not touched, but they are still
                // counted as progress below.
                if (file.Path != targetPath)
                {
                    if (data == null || data.Mode == FileOperationMode.COPY)
                        File.Copy(file.Path, targetPath, overwrite);
                    else if (data.Mode == FileOperationMode.MOVE)
                    {
                        // As in copyFile, an existing target is removed before File.Move only when
                        // overwrite is set.
                        if (File.Exists(targetPath))
                            if (overwrite)
                                File.Delete(targetPath);

                        File.Move(file.Path, targetPath);
                    }
                }
                // One progress step per file, raised on the worker thread with the path just
                // written.
                if (data != null)
                {
                    data.ProcessedFiles++;
                    data.LastFile = targetPath;
                    fireProgressChanged(data.TotalFiles, data.ProcessedFiles, targetPath);
                }
            }

            // After every listed file has moved, the now-copied source tree is removed
            // recursively, including any subfolders that are now empty.
            if (data.Mode == FileOperationMode.MOVE)
                Directory.Delete(sourceDirectory, true);
        }
        #endregion

        #region copyDirectoryTree
        /// <summary>
        /// Returns the root folder created at the destination. Because Directory.CreateDirectory
        /// accepts existing folders, an overwrite into an existing folder of the same name merges
        /// into it.
        /// </summary>
        private string copyDirectoryTree(string sourceDirectory, string destination, bool overwrite, FileOperationData data = null)
        {
            // Get Directory!
            DirectoryInfo dir = new DirectoryInfo(sourceDirectory);
            // With overwrite off, a taken name gets a suffix: "Viagem" becomes "Viagem_0", then
            // "Viagem_1".
            string target = Path.Combine(destination, dir.Name);
            if (!overwrite)
                target = FindNextAvaiableDirectoryName(dir.Name, destination);

            //Create!
            Directory.CreateDirectory(target);
            // Recursively lists every subfolder and recreates it relative to the target.
            // "C:\\Fotos\\Viagem\\dia1\\manha" becomes "D:\\Viagem\\dia1\\manha".
            foreach (string dirPath in Directory.EnumerateDirectories(sourceDirectory, "*.*", SearchOption.AllDirectories))
            {
                string newDirPath = Path.Combine(target, dirPath.Replace(sourceDirectory + '\\', ""));
                Directory.CreateDirectory(newDirPath);
            }

            return target;
        }
        #endregion

        #region FindNextAvailableFileName
        /// <summary>
        /// Verifica a possibilidade do arquivo informado já existir no local indicado. Caso haja, adiciona um
        /// sufixo (_1, _2 e assim por diante) até encontrar um nome de arquivo ainda não utilizado.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="destination"></param>
        /// <returns>Retorna o path do arquivo.</returns>
        public string FindNextAvaiableFileName(string fileName, string destination)
        {
            // The suffix count starts at 0, so the first alternative name ends in "_0".
            int iterator = 0;
            // The unchanged name is tried first and is returned as is when nothing exists there.
            string targetPath = Path.Combine(destination, fileName);
            // The suffix goes before the last dot. "a.tar.gz" gives "a.tar_0.gz", and a name with
            // no dot, such as "relatorio", gets it appended: "relatorio_0".
            int dotIndex = fileName.LastIndexOf('.');
            if (dotIndex < 0)
                dotIndex = fileName.Length;

            // Only File.Exists is checked, so a directory with the same name does not count as
            // taken.
            while (File.Exists(targetPath))
            {
                targetPath = Path.Combine(destination, fileName.Insert(dotIndex, "_" + iterator));
                iterator++;
            }

            return targetPath;
        }
        #endregion

        #region FindNextAvailableDirectoryName

        /// <summary>
        /// Returns a full path under destination. The suffix is always appended at the end, with no
        /// extension handling: "Album.v2" gives "Album.v2_0".
        /// </summary>
        public string FindNextAvaiableDirectoryName(string directoryName, string destination)
        {
            int iterator = 0;
            string targetDir = Path.Combine(destination, directoryName);

            // Only Directory.Exists is checked, so a file with the same name does not count as
            // taken.
            while (Directory.Exists(targetDir))
            {
                targetDir = Path.Combine(destination, directoryName + "_" + iterator);
                iterator++;
            }

            return targetDir;
        }

        #endregion

        #region deleteAsync
        /// <summary>
        /// Counts files on the calling thread, then removes each path on a foreground worker
        /// thread, which it returns.
        /// </summary>
        public Thread DeleteAsync(string[] paths)
        {
            // monta os dados do parametro da operação
            FileOperationData data = new FileOperationData();
            data.TotalFiles = CountFiles(paths);
            data.ProcessedFiles = 0;
            data.Mode = FileOperationMode.DELETE;

            // cria uma nova thread com a remoção dos itens
            Thread thread = new Thread(() =>
            {
                // Directories are handled before files. A path removed as a directory no longer
                // exists, so the File.Exists test that follows is false for it.
                foreach (string path in paths)
                {
                    if (Directory.Exists(path))
                        deleteDirectory(path, data);
                    if (File.Exists(path))
                        deleteFile(path, data);
                }
                // Reached only when no delete threw. It reports the initial or raised total with
                // the last path processed.
                fireProgressCompleted(data.TotalFiles, data.LastFile);
            });
            thread.Start();
            return thread;
        }
        #endregion

        #region deleteFile
        /// <summary>
        /// Deletes one file and always records a progress step. A file that cannot be deleted, for
        /// example because it is open elsewhere, is skipped silently but still counted.
        /// </summary>
        private void deleteFile(string filePath, FileOperationData data)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception)
            {
                //pode ser que o arquivo ja esteja aberto por outro processo.
            }
            data.ProcessedFiles++;
            data.LastFile = filePath;
            // Uses the data overload, so the event carries the deleted path and the counts stored
            // in data.
            fireProgressChanged(data);
        }
        #endregion

        #region deleteDirectory
        /// <summary>
        /// Deletes the visible files one at a time for progress reporting, then removes the
        /// directory itself.
        /// </summary>
        private void deleteDirectory(string dirPath, FileOperationData data)
        {
            List<FileData> files = null;
            // GetFiles skips hidden files, so only visible files get individual progress steps.
            files = GetFiles("*.*", dirPath, SearchOption.AllDirectories);
            // Raises the total if the listing finds more files than the initial count expected. It
            // never lowers it: with total 10, processed 4 and 8 files listed, the total becomes
            // 12.
            data.TotalFiles = Math.Max(data.TotalFiles, data.ProcessedFiles + files.Count);

            foreach (FileData file in files)
                if (File.Exists(file.Path))
                    deleteFile(file.Path, data);

            // Recursive Delete removes whatever is left, including hidden files and subfolders. It
            // sits outside any try, so an entry that cannot be removed throws out of the worker
            // thread.
            Directory.Delete(dirPath, true);
        }
        #endregion

        #region CountFiles
        /// <summary>
        /// Adds the counts for each path. Paths that exist as neither file nor directory add 0, and
        /// an empty array yields 0.
        /// </summary>
        public int CountFiles(string[] paths)
        {
            int counter = 0;
            foreach (string path in paths)
                counter += CountFiles(path);
            return counter;
        }

        /// <summary>
        /// An existing directory counts all files beneath it, an existing file counts as 1, and
        /// anything else counts as 0.
        /// </summary>
        public int CountFiles(string path)
        {
            if (Directory.Exists(path))
                return CountFilesInDirectory(path);
            else if (File.Exists(path))
                return 1;

            // default value: 0
            return 0;
        }

        /// <summary>
        /// Counts every file in every subfolder, hidden ones included. There is no exception
        /// handling, so an unreadable subfolder makes the call throw.
        /// </summary>
        private int CountFilesInDirectory(string p)
        {
            int counter = 0;
            foreach (String file in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                counter++;
            return counter;
        }
        #endregion

        #region CountFilesAsync
        /// <summary>
        /// Runs on a background thread, which does not keep the process alive. The result arrives
        /// through CountFilesCompleted with objectId as TransactionID.
        /// </summary>
        public void CountFilesAsync(string[] paths, object objectId)
        {
            new Thread(() =>
            {
                CountFilesCompletedArgs e = new CountFilesCompletedArgs();
                e.CountFiles = CountFiles(paths);
                e.TransactionID = objectId;

                CountFilesCompleted.RaiseEvent(this, e);
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Single-path form of the overload above, with the same thread and event handling.
        /// </summary>
        public void CountFilesAsync(string path, object objectId)
        {
            new Thread(() =>
            {
                CountFilesCompletedArgs e = new CountFilesCompletedArgs();
                e.CountFiles = CountFiles(path);
                e.TransactionID = objectId;

                CountFilesCompleted.RaiseEvent(this, e);
            })
            { IsBackground = true }.Start();
        }
        #endregion

        #region GET Methods

        #region GetPhotos
        /// <summary>
        /// Without a query, only the top level of Global.CurrentPath is scanned.
        /// </summary>
        public List<FileData> GetPhotos()
        {
            return GetFiles("*", Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.PICTURES);
        }

        /// <summary>
        /// Unlike GetFiles(query), which lists only the top level, the photo overloads that take a
        /// query search all subfolders.
        /// </summary>
        public List<FileData> GetPhotos(string query)
        {
            return GetFiles(query, Global.CurrentPath, SearchOption.AllDirectories, AcceptTypes.PICTURES);
        }

        public List<FileData> GetPhotos(string query, string path)
        {
            return GetFiles(query, path, SearchOption.AllDirectories, AcceptTypes.PICTURES);
        }

        public List<FileData> GetPhotos(string query, SearchOption searchOption)
        {
            return GetFiles(query, Global.CurrentPath, searchOption, AcceptTypes.PICTURES);
        }

        /// <summary>
        /// Full form: the caller chooses the folder and depth. Results are filtered by
        /// ImageUtils.IsPicture, and hidden files are skipped.
        /// </summary>
        public List<FileData> GetPhotos(string query, string path, SearchOption searchOption)
        {
            return GetFiles(query, path, searchOption, AcceptTypes.PICTURES);
        }

        /// <summary>
        /// Folders in the selection are expanded recursively and filtered for pictures. Thumbnails
        /// are added as they are.
        /// </summary>
        public List<FileData> GetPhotosFromSelection(IEnumerable<ISelectable> selection)
        {
            return GetFilesFromSelection(selection, AcceptTypes.PICTURES);
        }
        #endregion

        #region GetVideos
        /// <summary>
        /// Lists only the top level of Global.CurrentPath and keeps files that VideoUtils accepts
        /// as video.
        /// </summary>
        public List<FileData> GetVideos()
        {
            return GetFiles("*", Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.VIDEOS);
        }

        /// <summary>
        /// A query alone implies a search of all subfolders, as with the photo overloads.
        /// </summary>
        public List<FileData> GetVideos(string query)
        {
            return GetFiles(query, Global.CurrentPath, SearchOption.AllDirectories, AcceptTypes.VIDEOS);
        }

        public List<FileData> GetVideos(string query, string path)
        {
            return GetFiles(query, path, SearchOption.AllDirectories, AcceptTypes.VIDEOS);
        }

        public List<FileData> GetVideos(string query, SearchOption searchOption)
        {
            return GetFiles(query, Global.CurrentPath, searchOption, AcceptTypes.VIDEOS);
        }

        public List<FileData> GetVideos(string query, string path, SearchOption searchOption)
        {
            return GetFiles(query, path, searchOption, AcceptTypes.VIDEOS);
        }
        
        public List<FileData> GetVideosFromSelection(IEnumerable<ISelectable> selection)
        {
            return GetFilesFromSelection(selection, AcceptTypes.VIDEOS);
        }
        #endregion

        #region GetMedia
        /// <summary>
        /// Lists only the top level of Global.CurrentPath and keeps files that MediaUtils accepts
        /// as media.
        /// </summary>
        public List<FileData> GetMedia()
        {
            return GetFiles("*", Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.MEDIA);
        }

        /// <summary>
        /// A query alone implies a search of all subfolders, unlike the unfiltered GetFiles
        /// overloads.
        /// </summary>
        public List<FileData> GetMedia(string query)
        {
            return GetFiles(query, Global.CurrentPath, SearchOption.AllDirectories, AcceptTypes.MEDIA);
        }

        public List<FileData> GetMedia(string query, string path)
        {
            return GetFiles(query, path, SearchOption.AllDirectories, AcceptTypes.MEDIA);
        }

        public List<FileData> GetMedia(string query, SearchOption searchOption)
        {
            return GetFiles(query, Global.CurrentPath, searchOption, AcceptTypes.MEDIA);
        }

        public List<FileData> GetMedia(string query, string path, SearchOption searchOption)
        {
            return GetFiles(query, path, searchOption, AcceptTypes.MEDIA);
        }

        public List<FileData> GetMediaFromSelection(IEnumerable<ISelectable> selection)
        {
            return GetFilesFromSelection(selection, AcceptTypes.MEDIA);
        }
        #endregion

        #region GetDrives

        /// <summary>
        /// Retorna a lista de drives do computador
        /// </summary>
        /// <returns></returns>
        public List<DriveInfo> GetDrives()
        {
            // Only drives that report IsReady are returned, so an empty removable or optical drive
            // is left out.
            List<DriveInfo> ret = new List<DriveInfo>();
            DriveInfo[] volumes = DriveInfo.GetDrives();
            foreach (DriveInfo volume in volumes)
            {
                if (volume.IsReady)
                    ret.Add(volume);
            }
            return ret;
        }

        #endregion

        #region GetFiles

        /// <summary>
        /// Retorna a lista de sub-arquivos do diretorio atual
        /// </summary>
        /// <returns></returns>
        public List<FileData> GetFiles()
        {
            // Every GetFiles overload without an explicit SearchOption lists only the top level,
            // and every overload without AcceptTypes uses ALL.
            return GetFiles("*", Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.ALL);
        }

        /// <summary>
        /// Retorna a lista de sub-arquivos do diretorio atual
        /// </summary>
        /// <param name="query">termo da pesquisa (ex: *.extensao)</param>
        /// <returns></returns>
        public List<FileData> GetFiles(string query)
        {
            return GetFiles(query, Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.ALL);
        }

        /// <summary>
        /// Retorna a lista de sub-arquivos no diretorio indicado
        /// </summary>
        /// <param name="query">termo da pesquisa (ex: *.extensao)</param>
        /// <param name="path"></param>
        /// <returns></returns>
        public List<FileData> GetFiles(string query, string path)
        {
            return GetFiles(query, path, SearchOption.TopDirectoryOnly, AcceptTypes.ALL);
        }

        /// <summary>
        /// Retorna a lista de sub-arquivos do diretorio atual
        /// </summary>
        /// <param name="query">termo da pesquisa (ex: *.extensao)</param>
        /// <param name="searchOption">Opção de pesquisa</param>
        /// <returns></returns>
        public List<FileData> GetFiles(string query, SearchOption searchOption)
        {
            return GetFiles(query, Global.CurrentPath, searchOption, AcceptTypes.ALL);
        }

        /// <summary>
        /// Retorna a lista de sub-arquivos do diretorio indicado
        /// </summary>
        /// <param name="query">termo da pesquisa (ex: *.extensao)</param>
        /// <param name="path">Path para procurar</param>
        /// <param name="searchOption">Opção de pesquisa</param>
        /// <returns></returns>
        public List<FileData> GetFiles(string query, string path, SearchOption searchOption)
        {
            return GetFiles(query, path, searchOption, AcceptTypes.ALL);
        }

        /// <summary>
        /// Retorna a lista de sub-arquivos do diretorio indicado
        /// </summary>
        /// <param name="query">termo da pesquisa (ex: *.extensao)</param>
        /// <param name="path">Path para procurar</param>
        /// <param name="searchOption">Opção de pesquisa</param>
        /// <param name="types">Tipo de midia a ser buscado</param>
        /// <returns></returns>
        public List<FileData> GetFiles(string query, string path, SearchOption searchOption, AcceptTypes types)
        {
            // Returns the files gathered so far whenever something fails. An error that breaks the
            // enumeration itself ends the listing early, for example access denied to a subfolder
            // during a recursive search.
            List<FileData> files = new List<FileData>();
            try
            {

                // EnumerateFiles yields paths lazily, so errors can surface partway through the
                // loop and are caught by the outer try.
                foreach (String file in Directory.EnumerateFiles(path, query, searchOption))
                {
                    // An error while reading one file's attributes or classifying it drops only
                    // that file.
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        // Hidden files are never listed, whatever the type filter.
                        if (info.Attributes.HasFlag(FileAttributes.Hidden))
                            continue;

                        // comprime a função com um switch
                        bool doSkip = false;
                        // Only the three media kinds filter. ALL, and any other value, has no
                        // case, so every non-hidden file is kept.
                        switch (types)
                        {
                            case AcceptTypes.PICTURES:
                                if (!ImageUtils.IsPicture(file))
                                    doSkip = true;
                                break;
                            case AcceptTypes.VIDEOS:
                                if (!VideoUtils.IsVideo(file))
                                    doSkip = true;
                                break;
                            case AcceptTypes.MEDIA:
                                if (!MediaUtils.IsMedia(file))
                                    doSkip = true;
                                break;
                        }
                        if (doSkip)
                            continue;

                        files.Add(new FileData(file));
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return files;
        }

        /// <summary>
        /// Folders are expanded with a recursive "*.*" search under the given filter. ThumbControl
        /// items contribute their MediaData without type or hidden checks, and any other item kind
        /// is ignored.
        /// </summary>
        public List<FileData> GetFilesFromSelection(IEnumerable<ISelectable> selection, AcceptTypes types)
        {
            List<FileData> ret = new List<FileData>();

            // Items are not de-duplicated: a folder and a thumbnail inside it, both selected, put
            // that file in the list twice.
            foreach (var item in selection)
                if (item is Folder)
                    ret.AddRange(GetFiles("*.*", (item as Folder).Path, SearchOption.AllDirectories, types));
                else if (item is ThumbControl)
                    ret.Add((item as ThumbControl).MediaData);

            return ret;
        }
        #endregion

        #region GetDirectories

        /// <summary>
        /// Retorna a lista de sub-diretorios do diretorio atual
        /// </summary>
        /// <returns></returns>
        public List<DirectoryData> GetDirectories()
        {
            return GetDirectories("*", Global.CurrentPath, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Retorna a lista de sub-diretorios do diretorio atual
        /// </summary>
        /// <param name="query">termo da pesquisa (ex: *folderName*)</param>
        /// <returns></returns>
        public List<DirectoryData> GetDirectories(string query)
        {
            return GetDirectories(query, Global.CurrentPath, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Retorna a lista de sub-diretorios do diretorio atual
        /// </summary>
        /// <param name="query">termo da pesquisa (ex: *folderName*)</param>
        /// <param name="searchOption">Opção de pesquisa</param>
        /// <returns></returns>
        public List<DirectoryData> GetDirectories(string query, SearchOption searchOption)
        {
            return GetDirectories(query, Global.CurrentPath, searchOption);
        }

        /// <summary>
        /// Retorna a lista de sub-diretorios do diretorio indicado
        /// </summary>
        /// <param name="query">termo da pesquisa (ex: *folderName*)</param>
        /// <param name="path">Path da consulta</param>
        /// <returns></returns>
        public List<DirectoryData> GetDirectories(string query, string path)
        {
            return GetDirectories(query, path, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Retorna a lista de sub-diretorios no diretorio indicado
        /// </summary>
        /// <param name="query">termo da pesquisa (ex: *folderName*)</param>
        /// <param name="path">Path da consulta</param>
        /// <param name="searchOption">Opção de busca</param>
        /// <returns></returns>
        public List<DirectoryData> GetDirectories(string query, string path, SearchOption searchOption)
        {
            // Skips hidden directories. A single outer try means any failure, including reading
            // one directory's attributes, ends the listing and returns what was collected up to
            // that point.
            List<DirectoryData> directories = new List<DirectoryData>();
            try
            {
                foreach (String dir in Directory.EnumerateDirectories(path, query, searchOption))
                {
                    DirectoryInfo info = new DirectoryInfo(dir);
                    if (!info.Attributes.HasFlag(FileAttributes.Hidden))
                        directories.Add(new DirectoryData(dir));
                }
            }
            catch (Exception) { }
            return directories;
        }
        #endregion

        #region Async

        #region GetPhotosAsync
        /// <summary>
        /// Same defaults as the synchronous photo overloads. The result arrives through
        /// GetFilesCompleted.
        /// </summary>
        public void GetPhotosAsync(object objectId)
        {
            GetFilesAsync("*", Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.PICTURES, objectId);
        }

        public void GetPhotosAsync(string query, object objectId)
        {
            GetFilesAsync(query, Global.CurrentPath, SearchOption.AllDirectories, AcceptTypes.PICTURES, objectId);
        }

        public void GetPhotosAsync(string query, string path, object objectId)
        {
            GetFilesAsync(query, path, SearchOption.AllDirectories, AcceptTypes.PICTURES, objectId);
        }

        public void GetPhotosAsync(string query, SearchOption searchOption, object objectId)
        {
            GetFilesAsync(query, Global.CurrentPath, searchOption, AcceptTypes.PICTURES, objectId);
        }

        public void GetPhotosAsync(string query, string path, SearchOption searchOption, object objectId)
        {
            GetFilesAsync(query, path, searchOption, AcceptTypes.PICTURES, objectId);
        }

        /// <summary>
        /// The selection is enumerated on the worker thread, after this method has already
        /// returned.
        /// </summary>
        public void GetPhotosFromSelectionAsync(IEnumerable<ISelectable> selection, object objectId)
        {
            GetFilesFromSelectionAsync(selection, AcceptTypes.PICTURES, objectId);
        }
        #endregion

        #region GetVideosAsync
        /// <summary>
        /// Top-level video listing of Global.CurrentPath, delivered through GetFilesCompleted.
        /// </summary>
        public void GetVideosAsync(object objectId)
        {
            GetFilesAsync("*", Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.VIDEOS, objectId);
        }

        public void GetVideosAsync(string query, object objectId)
        {
            GetFilesAsync(query, Global.CurrentPath, SearchOption.AllDirectories, AcceptTypes.VIDEOS, objectId);
        }

        public void GetVideosAsync(string query, string path, object objectId)
        {
            GetFilesAsync(query, path, SearchOption.AllDirectories, AcceptTypes.VIDEOS, objectId);
        }

        public void GetVideosAsync(string query, SearchOption searchOption, object objectId)
        {
            GetFilesAsync(query, Global.CurrentPath, searchOption, AcceptTypes.VIDEOS, objectId);
        }

        public void GetVideosAsync(string query, string path, SearchOption searchOption, object objectId)
        {
            GetFilesAsync(query, path, searchOption, AcceptTypes.VIDEOS, objectId);
        }

        public void GetVideosFromSelectionAsync(IEnumerable<ISelectable> selection, object objectId)
        {
            GetFilesFromSelectionAsync(selection, AcceptTypes.VIDEOS, objectId);
        }
        #endregion

        #region GetMediaAsync

        /// <summary>
        /// Top-level media listing of Global.CurrentPath, delivered through GetFilesCompleted.
        /// </summary>
        public void GetMediaAsync(object objectId)
        {
            GetFilesAsync("*", Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.MEDIA, objectId);
        }

        public void GetMediaAsync(string query, object objectId)
        {
            GetFilesAsync(query, Global.CurrentPath, SearchOption.AllDirectories, AcceptTypes.MEDIA, objectId);
        }

        public void GetMediaAsync(string query, string path, object objectId)
        {
            GetFilesAsync(query, path, SearchOption.AllDirectories, AcceptTypes.MEDIA, objectId);
        }

        public void GetMediaAsync(string query, SearchOption searchOption, object objectId)
        {
            GetFilesAsync(query, Global.CurrentPath, searchOption, AcceptTypes.MEDIA, objectId);
        }

        public void GetMediaAsync(string query, string path, SearchOption searchOption, object objectId)
        {
            GetFilesAsync(query, path, searchOption, AcceptTypes.MEDIA, objectId);
        }

        public void GetMediaFromSelectionAsync(IEnumerable<ISelectable> selection, object objectId)
        {
            GetFilesFromSelectionAsync(selection, AcceptTypes.MEDIA, objectId);
        }

        #endregion

        #region GetFilesAsync

        /// <summary>
        /// Unfiltered top-level listing of Global.CurrentPath on a background thread.
        /// </summary>
        public void GetFilesAsync(object objectID)
        {
            GetFilesAsync("*", Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.ALL, objectID);
        }

        public void GetFilesAsync(string query, object objectID)
        {
            GetFilesAsync(query, Global.CurrentPath, SearchOption.TopDirectoryOnly, AcceptTypes.ALL, objectID);
        }

        public void GetFilesAsync(string query, string path, object objectID)
        {
            GetFilesAsync(query, path, SearchOption.TopDirectoryOnly, AcceptTypes.ALL, objectID);
        }

        public void GetFilesAsync(string query, SearchOption searchOption, object objectID)
        {
            GetFilesAsync(query, Global.CurrentPath, searchOption, AcceptTypes.ALL, objectID);
        }

        public void GetFilesAsync(string query, string path, SearchOption searchOption, object objectID)
        {
            GetFilesAsync(query, path, searchOption, AcceptTypes.ALL, objectID);
        }

        /// <summary>
        /// The listing runs on a background thread. objectId is stored as TransactionID so the
        /// handler can match the result to this request.
        /// </summary>
        public void GetFilesAsync(string query, string path, SearchOption searchOption, AcceptTypes types, object objectId)
        {
            new Thread(() =>
            {
                GetFilesCompletedArgs e = new GetFilesCompletedArgs();
                e.TransactionID = objectId;
                e.Files = GetFiles(query, path, searchOption, types);

                GetFilesCompleted.RaiseEvent(this, e);
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Converte uma lista de formatos (fotos, videos, midia, etc) para uma lista de arquivos.
        /// Se uma pasta estiver presente na lista, todos os arquivos dela serão pesquisados.
        /// </summary>
        /// <param name="selection"></param>
        /// <param name="types">Tipo de midia a ser buscado</param>
        /// <param name="objectId">Objeto de retorno</param>
        public void GetFilesFromSelectionAsync(IEnumerable<ISelectable> selection, AcceptTypes types, object objectId)
        {
            // Each call starts its own background thread. Results from concurrent calls arrive in
            // completion order, not call order.
            new Thread(() =>
            {
                GetFilesCompletedArgs e = new GetFilesCompletedArgs();
                e.Files = GetFilesFromSelection(selection, types);
                e.TransactionID = objectId;

                GetFilesCompleted.RaiseEvent(this, e);
            })
            { IsBackground = true }.Start();
        }
        #endregion

        #region GetDirectoriesAsync

        /// <summary>
        /// Top-level subfolders of Global.CurrentPath, delivered through GetDirectoriesCompleted.
        /// </summary>
        public void GetDirectoriesAsync(object objectId)
        {
            GetDirectoriesAsync("*", Global.CurrentPath, SearchOption.TopDirectoryOnly, objectId);
        }

        public void GetDirectoriesAsync(string query, object objectId)
        {
            GetDirectoriesAsync(query, Global.CurrentPath, SearchOption.TopDirectoryOnly, objectId);
        }

        public void GetDirectoriesAsync(string query, SearchOption searchOption, object objectId)
        {
            GetDirectoriesAsync(query, Global.CurrentPath, searchOption, objectId);
        }

        public void GetDirectoriesAsync(string query, string path, object objectId)
        {
            GetDirectoriesAsync(query, path, SearchOption.TopDirectoryOnly, objectId);
        }

        /// <summary>
        /// Runs GetDirectories on a background thread, so hidden folders are skipped and failures
        /// yield a partial list.
        /// </summary>
        public void GetDirectoriesAsync(string query, string path, SearchOption searchOption, object objectId)
        {
            new Thread(() =>
            {
                GetDirectoryCompletedArgs e = new GetDirectoryCompletedArgs();
                e.TransactionID = objectId;
                e.Directories = GetDirectories(query, path, searchOption);

                GetDirectoriesCompleted.RaiseEvent(this, e);
            })
            { IsBackground = true }.Start();
        }

        #endregion

        #region GetDrivesAsync
        /// <summary>
        /// Lists ready drives on a background thread and passes them to GetDrivesCompleted with
        /// objectid as TransactionID.
        /// </summary>
        public void GetDrivesAsync(object objectid)
        {
            new Thread(() =>
            {
                GetDrivesCompletedArgs e = new GetDrivesCompletedArgs();
                e.TransactionID = objectid;
                e.Drives = GetDrives();

                GetDrivesCompleted.RaiseEvent(this, e);
            })
            { IsBackground = true }.Start();
        }

        #endregion
        #endregion

        #endregion

        #endregion

        #region events raise helpers
        /// <summary>
        /// Used by deleteFile, where data already holds the latest path and counts.
        /// </summary>
        private void fireProgressChanged(FileOperationData data)
        {
            fireProgressChanged(data.TotalFiles, data.ProcessedFiles, data.LastFile);
        }

        private void fireProgressChanged(int totalFiles, int processedFiles, string lastFile)
        {
            FileOperationArgs e = new FileOperationArgs();
            // Gives the percentage done: 3 of 12 files gives 25.0. A zero total yields 0 instead
            // of the NaN or infinity that the double division would produce.
            e.Progress = totalFiles > 0 ? (((double)processedFiles / (double)totalFiles) * 100) : 0;
            e.TotalFiles = totalFiles;
            e.ProcessedFiles = processedFiles;
            e.LastFile = lastFile;
            // Handlers run synchronously on the worker thread, so a slow handler delays the next
            // file.
            onProgressChanged(this, e);
        }

        private void fireProgressCompleted(FileOperationData data)
        {
            fireProgressCompleted(data.TotalFiles, data.LastFile);
        }

        /// <summary>
        /// Reports completion as a full operation whatever was actually processed: ProcessedFiles
        /// is set to totalFiles and Progress to 100.
        /// </summary>
        private void fireProgressCompleted(int totalFiles, string lastFile)
        {
            FileOperationArgs e = new FileOperationArgs();
            e.Progress = 100;
            e.TotalFiles = totalFiles;
            e.ProcessedFiles = totalFiles;
            e.LastFile = lastFile;
            onProgressCompleted(this, e);
        }
        #endregion

        #region delegates
        public delegate void OnCountFilesCompleted(object sender, GetFilesCompletedArgs e);

        public delegate void OnGetDirectoriesCompleted(object sender, GetDirectoryCompletedArgs e);

        public delegate void OnGetDrivesCompleted(object sender, GetDrivesCompletedArgs e);

        /// <summary>
        /// Also the delegate type of the CountFilesCompleted event, even though CountFilesAsync
        /// fills a CountFilesCompletedArgs.
        /// </summary>
        public delegate void OnGetFilesCompleted(object sender, GetFilesCompletedArgs e);

        /// <summary>
        /// ProgressChanged and ProgressCompleted share the same shape; both carry a
        /// FileOperationArgs with progress, counts and last file.
        /// </summary>
        public delegate void ProgressChanged(object sender, FileOperationArgs e);

        public delegate void ProgressCompleted(object sender, FileOperationArgs e);

        #endregion
    }
}
