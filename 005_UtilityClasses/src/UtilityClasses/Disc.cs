using System;
using System.IO;

namespace UtilityClasses
{
    public static class Disc
    {
        private static string _appDataPath;
        /// <summary>
        /// Computed on first use and then cached, under the user's LocalApplicationData folder in
        /// SyraTix\DBResults.
        /// </summary>
        public static string AppDataPath => _appDataPath ?? (_appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraTix\\DBResults"));

        /// <summary>
        /// Create new temporary folder in default or supplied location.
        /// </summary>
        /// <param name="parentFolder">The parent folder</param>
        /// <returns>New folder</returns>
        public static string CreateNewTempFolder(string parentFolder)
        {
            string newFolder = GetNewTempFolder(parentFolder);
            Directory.CreateDirectory(newFolder);
            return newFolder;
        }

        /// <summary>
        /// Get new temporary folder name in default or supplied location.
        /// </summary>
        /// <param name="parentFolder">The parent folder</param>
        /// <returns>New folder name. Not created.</returns>
        public static string GetNewTempFolder(string parentFolder)
        {
            // A null or empty parent falls back to AppDataPath.
            string containingFolder = string.IsNullOrEmpty(parentFolder) ? AppDataPath : parentFolder;
            string newFolder;
            // Draws random names until neither a file nor a folder of that name exists.
            do
            {
                newFolder = Path.Combine(containingFolder, Path.GetRandomFileName());
            }
            while (File.Exists(newFolder) || Directory.Exists(newFolder));

            return newFolder;
        }

        /// <summary>
        /// Strips only the last extension, so a.b.txt gives a.b and .hidden gives an empty string.
        /// A null path gives an empty string.
        /// </summary>
        public static string GetFileNameWithoutExtension(string path)
        {
            string fileName = "";
            string nameWithExtension = Path.GetFileName(path);
            if (nameWithExtension != null)
            {
                // note first-last of .abc.xyz == .abc, which we don't want
                int index = nameWithExtension.LastIndexOf('.');
                if (index >= 0)
                {
                    fileName = nameWithExtension.Substring(0, index);
                }
                else
                {
                    fileName = nameWithExtension;
                }
                Console.WriteLine("Path ({0}), filename ({1}), name ({2})", path, nameWithExtension, fileName);
            }
            return fileName;
        }
    }
}
