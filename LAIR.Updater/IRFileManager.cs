/*
 * Reads and writes IR files with the .lair extension in a user folder and a system folder.
 * LoadIRFiles fills UserIRs and FactoryIRs from those folders, sorted by Name, parsing each file
 * as JSON after decrypting it when its path contains the signature string. SaveFile encrypts on
 * request and then appends that signature to the file name, which is how LoadFromFile later knows
 * to decrypt it.
 */
using LAIR.Core.IR;
using LAIR.Helpers;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace LAIR.Updater
{
    public static class IRFileManager
    {
        private static string UserFolder => Constants.FILE_LOCATION_USER_IR;
        private static string SystemFolder => Constants.FILE_LOCATION_SYSTEM_IR;
        /// <summary>
        /// Marker placed in the names of encrypted files; LoadFromFile tests the path for it and
        /// SaveFile appends it.
        /// </summary>
        private const string _encryptionSig = "b64bcc2b63325bbaa1cdd6aaf8f6fc49";

        public static ObservableCollection<IrFile> FactoryIRs { get; private set; } = new();
        public static ObservableCollection<IrFile> UserIRs { get; private set; } = new();
        /// <summary>
        /// Assigns new collection instances rather than refilling the old ones, so code holding a
        /// previous instance keeps the old contents.
        /// </summary>
        public static void LoadIRFiles()
        {
            UserIRs = new ObservableCollection<IrFile>(LoadFromFolder(UserFolder));
            FactoryIRs = new ObservableCollection<IrFile>(LoadFromFolder(SystemFolder));
        }
        /// <summary>
        /// A missing folder or a null file listing yields an empty list; files that deserialize to
        /// null are skipped.
        /// </summary>
        private static List<IrFile> LoadFromFolder(string filePath)
        {
            var returnValue = new List<IrFile>();
            if (!Directory.Exists(filePath))
            {
                return returnValue;
            }
            string[] sysFilePaths = FileManager.GetFilesInFolder(filePath, ".lair");
            if (sysFilePaths == null)
            {
                return returnValue;
            }

            foreach (var f in sysFilePaths)
            {
                var FileIr = LoadFromFile(f);
                if (FileIr is not null)
                {
                    returnValue.Add(FileIr);
                }
            }
            // Sorted by Name, so the order does not depend on the file system's listing.
            return returnValue.OrderBy(i => i.Name).ToList();
        }
        /// <summary>
        /// The signature is looked for in the whole path, folder names included; the ! only
        /// silences the nullable warning, so a null result can still come back, which
        /// LoadFromFolder drops.
        /// </summary>
        public static IrFile LoadFromFile(string filePath)
        {
            string fileText = FileManager.LoadStringFile(filePath);
            if (filePath.Contains(_encryptionSig))
            {
                fileText = EncryptionHelper.Decrypt(fileText, "ENCRYPTION_KEY_PLACEHOLDER");
            }
            return JsonConvert.DeserializeObject<IrFile>(fileText)!;
        }
        public static void SaveFile(IrFile file, string folderPath, bool encrypt = false)
        {
            string jsonValue = file.GetJson();
            // A null JSON string means nothing is written.
            if (jsonValue == null)
            {
                return;
            }
            string ID = file.ID;

            if (encrypt)
            {
                // An ID abc saved encrypted is named abc- followed by the signature, which
                // LoadFromFile recognises.
                ID += $"-{_encryptionSig}";
                jsonValue = EncryptionHelper.Encrypt(jsonValue, "ENCRYPTION_KEY_PLACEHOLDER");
            }

            string filePath = Path.Combine(folderPath, ID);
            FileManager.SaveStringFile(jsonValue, filePath, ".lair");
        }

        /// <summary>
        /// User IRs are always saved unencrypted, so their name is the ID alone, which DeleteUser
        /// rebuilds with .lair.
        /// </summary>
        public static void SaveUser(IrFile ir)
        {
            SaveFile(ir, UserFolder);
        }
        public static void DeleteUser(IrFile ir)
        {
            FileManager.DeleteFile(Path.Combine(UserFolder, ir.ID + ".lair"));
        }
    }
}
