/*
 * Installs a module delivered as a zip package. InstallModule writes the bytes to a temporary file
 * and takes the module name from a ModuleName element in package.xml, or else from the entry
 * ending in .webapi.dll. It then extracts the archive into a per-module folder under the common
 * application data path. Before extracting, it checks that the target folder lies inside the
 * modules folder and that every entry stays inside the target folder, and it moves any existing
 * install into a time-stamped backup folder. The name is then registered with the broker
 * configuration and returned.
 */
using BxServiceBroker.Properties;
using Ionic.Zip;
using BxServiceBroker;
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using BxServiceLib.Base;
using System.Xml;
using System.Xml.Serialization;

namespace BxServiceBroker.Broker
{
    public class BxSBModuleInstaller
    {
        /// <summary>
        /// Relative folder passed to Util.GetCommonApplicationDataPath; the modules and backup
        /// folders are both built beneath the path it returns.
        /// </summary>
        protected const string USERDATASUBDIR = "BX\\BX Service Broker";
        /// <summary>
        /// Marks the module's main assembly inside a package; an entry named Sales.webapi.dll
        /// yields the fallback module name Sales.
        /// </summary>
        protected const string DEFAULTWEBAPIDLLSUFFIX = ".webapi.dll";
        protected const string MODULESSUBDIR = "Modules";
        /// <summary>
        /// Backups sit beneath the modules folder, one time-stamped subfolder for each replaced
        /// install.
        /// </summary>
        protected const string BACKUPMODULESSUBDIR = "Modules\\backup";

        /// <summary>
        /// Optional entry at the archive root whose ModuleName element, when present, overrides the
        /// name taken from the assembly suffix.
        /// </summary>
        protected const string PACKAGEINFOXML = "package.xml";

        /// <summary>
        /// Builds a new path on each call from the module name followed directly by the local time
        /// as yyyyMMdd-HHmmss, so two calls within the same second give the same folder.
        /// </summary>
        public static string GetBackupDirectoryForModule(string moduleName)
        {
            var dir = Path.Combine(Util.GetCommonApplicationDataPath(USERDATASUBDIR, true), BACKUPMODULESSUBDIR);
            dir = Path.Combine(dir, moduleName + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            return dir;
        }

        /// <summary>
        /// Strips a trailing .dll in any case after combining, so Sales.dll and Sales both map to
        /// the same Modules\Sales folder.
        /// </summary>
        public static string GetDirectoryForModule(string moduleName)
        {
            var dir = Path.Combine(Util.GetCommonApplicationDataPath(USERDATASUBDIR, true), MODULESSUBDIR);
            dir = Path.Combine(dir, moduleName);
            if (dir.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase) )
                dir = dir.Substring(0, dir.Length - 4);
            return dir;
        }

        /// <summary>
        /// Recursively moves every file from source into dest and recreates the folder tree as it
        /// goes; the emptied source folders themselves stay in place.
        /// </summary>
        protected static void MoveDirectoryContents(string source, string dest)
        {
            if (!Directory.Exists(dest)) 
                Directory.CreateDirectory(dest);

            foreach (string sourcePath in Directory.GetDirectories(source))
            {
                // Get dir name or relative path
                string path = sourcePath;
                if (sourcePath.Contains(System.IO.Path.DirectorySeparatorChar))
                {
                    // Keeps only the last path segment, so C:\Mods\Sales\bin gives bin, which is
                    // then joined to both the source and the destination.
                    path = sourcePath.Substring(sourcePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                }
                MoveDirectoryContents(Path.Combine(source, path), Path.Combine(dest, path));
            }

            foreach (string file in Directory.GetFiles(source))
            {
                string name = Path.GetFileName(file);
                string s = Path.Combine(source, name);
                string d = Path.Combine(dest, name);
                // File.Move throws when dest already holds a file of that name, which stops the
                // move part-way.
                File.Move(s, d);
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form, collapsing any .. segments, and appends one
        /// separator to the base so that a sibling such as Modules2 does not count as inside
        /// Modules. The comparison ignores case. Example: with base C:\Mods, the path
        /// C:\Mods\..\Other\x resolves to C:\Other\x and fails, while C:\Mods\Sales\a.dll passes.
        /// </summary>
        private static bool IsInsideDirectory(string path, string baseDir)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deserialises from the stream's current position, so the caller must rewind the stream
        /// first.
        /// </summary>
        public static ModulePackageInfo ReadPackageInfo( MemoryStream ms )
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ModulePackageInfo));
            return (ModulePackageInfo)serializer.Deserialize(ms);
        }

        private static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the installed module name. Throws when the data is null, when no name can be
        /// found, when package.xml cannot be parsed, or when a path check fails.
        /// </summary>
        public static string InstallModule(byte[] installerPackageData)
        {
            string name = null;
            if (installerPackageData == null)
                throw new Exception("InstallerPackageData is null");
            Logger.Info("Module install started... (package is {0} bytes)", installerPackageData.Length);

            // The zip library is given a file path, so the bytes go to a temporary file that the
            // finally block deletes.
            string tmpPath = Path.GetTempFileName();
            File.WriteAllBytes(tmpPath, installerPackageData);
            ZipFile zip = new ZipFile(tmpPath);
            try
            {
                // Each match overwrites name, so the last matching entry wins. Entry names keep
                // their folder prefix, so lib/Sales.webapi.dll gives lib/Sales.
                foreach (ZipEntry entry in zip.Entries)
                {
                    if (entry.FileName.EndsWith(DEFAULTWEBAPIDLLSUFFIX, StringComparison.InvariantCultureIgnoreCase))
                    {
                        name = entry.FileName.Substring(0, entry.FileName.Length - DEFAULTWEBAPIDLLSUFFIX.Length);
                    }
                }

                if (zip.EntryFileNames.Contains(PACKAGEINFOXML))
                {
                    try
                    {
                        MemoryStream ms = new MemoryStream();
                        zip[PACKAGEINFOXML].Extract(ms);
                        ms.Position = 0;
                        XmlDocument xdoc = new XmlDocument();
                        // With no resolver, loading the package XML cannot fetch external DTDs or
                        // entities.
                        xdoc.XmlResolver = null;
                        xdoc.Load( ms );
                        // Takes the first ModuleName element at any depth; its text replaces any
                        // name taken from the assembly suffix.
                        XmlNode xn = xdoc.SelectSingleNode("//ModuleName");
                        if (xn != null)
                        {
                            name = xn.InnerText;
                        }
                    }
                    catch (Exception e)
                    {
                        // A read or parse failure is rewrapped with its message, and the finally
                        // block still removes the temporary file.
                        throw new Exception("Cannot read package xml data " + e.Message, e);
                    }
                }


                if (name == null)
                    throw new Exception("Cannot determine module name");
                // Also strips .dll from a name that came from package.xml, so Sales.DLL becomes
                // Sales.
                if (name.ToLower().EndsWith(".dll"))
                    name = name.Substring(0, name.Length - 4);

                Logger.Info( " Module name: " + name );

                string targetDir = BxSBModuleInstaller.GetDirectoryForModule(name);
                Logger.Info(" Target directory: " + targetDir);

                string modulesDir = Path.Combine(Util.GetCommonApplicationDataPath(USERDATASUBDIR, true), MODULESSUBDIR);
                // Rejects names whose folder resolves outside Modules, such as ..\x; Path.Combine
                // returns a rooted name unchanged, so an absolute name fails here too.
                if (!IsInsideDirectory(targetDir, modulesDir))
                    throw new Exception("Invalid module name: " + name);

                foreach (ZipEntry entry in zip.Entries)
                {
                    // Every entry is checked before anything is moved or written, so a rejected
                    // package leaves the existing module untouched.
                    if (!IsInsideDirectory(Path.Combine(targetDir, entry.FileName), targetDir))
                        throw new Exception("Invalid entry path in package: " + entry.FileName);
                }

                // An existing install has its contents moved to a fresh backup folder, leaving an
                // empty folder tree for the extraction to fill.
                if (Directory.Exists(targetDir))
                {                    
                    string backupDir = BxSBModuleInstaller.GetBackupDirectoryForModule(name);
                    MoveDirectoryContents(targetDir, backupDir);
                }
                Directory.CreateDirectory(targetDir);

                zip.ExtractAll(targetDir);
            }
            finally
            {
                // also when the install is refused: the package file is closed and deleted
                zip.Dispose();
                File.Delete(tmpPath);
            }

            Logger.Info(" Extract done" );

            // Reached only after extraction succeeded and the temporary file was removed; any
            // exception above skips registration.
            BrokerConfiguration.Me.RegisterInstalledModule(name);
            Logger.Info("Module installed");
            return name;
        }
    }
}
