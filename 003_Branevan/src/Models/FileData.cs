/*
 * Plain data types for files, folders, selectable tiles and file operations, plus the event
 * arguments that carry the results of file, directory and drive listings, each tagged with an
 * untyped TransactionID. FileData and DirectoryData take only a path and derive their display name
 * from it. FileOperation describes one mode applied to a set of paths. FileOperationData and
 * FileOperationArgs both report how far an operation has got.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Branevan.Models
{
    /// <summary>
    /// A file shown or handled by the program.
    /// </summary>
    public class FileData
    {
        /// <summary>
        /// Stands for "no file"; compared by reference.
        /// </summary>
        public static readonly FileData NullFileData = new FileData(string.Empty);

        /// <summary>
        /// Name is the last path segment from Path.GetFileName, so "C:\Photos\a.jpg" gives "a.jpg".
        /// </summary>
        public FileData(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
        }

        public string Path { get; private set; }
        public string Name { get; private set; }
    }

    public class DirectoryData
    {
        public DirectoryData(string path)
        {
            Path = path;
            // Trailing backslashes are trimmed first because GetFileName of "C:\Photos\" returns
            // an empty string, while "C:\Photos" gives "Photos".
            Name = System.IO.Path.GetFileName(path.TrimEnd('\\'));
        }

        public string Path { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// A tile of the main window that can be selected.
    /// </summary>
    public interface ISelectable
    {
        string Path { get; }
        bool IsSelected { get; set; }
    }

    public enum AcceptTypes
    {
        ALL,
        PICTURES,
        VIDEOS,
        MEDIA
    }

    public enum FileOperationMode
    {
        COPY,
        MOVE,
        DELETE
    }

    public class FileOperation
    {
        public FileOperationMode Mode { get; set; }
        public string[] Paths { get; set; }
        public string Destination { get; set; }
    }

    public class FileOperationData
    {
        public FileOperationMode Mode { get; set; }
        public int TotalFiles { get; set; }
        public int ProcessedFiles { get; set; }
        public string LastFile { get; set; }
    }

    public class FileOperationArgs : EventArgs
    {
        public double Progress { get; set; }
        public int TotalFiles { get; set; }
        public int ProcessedFiles { get; set; }
        public string LastFile { get; set; }
    }

    public class GetFilesCompletedArgs : EventArgs
    {
        public object TransactionID { get; set; }
        public List<FileData> Files { get; set; }
    }

    /// <summary>
    /// Inherits TransactionID and Files and adds a separate count.
    /// </summary>
    public class CountFilesCompletedArgs : GetFilesCompletedArgs
    {
        public int CountFiles { get; set; }
    }

    public class GetDirectoryCompletedArgs : EventArgs
    {
        public object TransactionID { get; set; }
        public List<DirectoryData> Directories { get; set; }
    }

    public class GetDrivesCompletedArgs : EventArgs
    {
        public object TransactionID { get; set; }
        public List<DriveInfo> Drives { get; set; }
    }
}
