/*
 * Imports XML log files from a folder into the database through DBManager.InsertFile. OnStart
 * handles the files already in the folder, oldest creation time first. Observe then keeps
 * importing every .xml file whose last-write time changes. ContainsXmlFiles tells the caller
 * whether any .xml files are still waiting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;


namespace DaldeRel
{
    class Observer
    {
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public void Observe(string path)
        {
            // Only the top folder is watched, and only names matching *.xml.
            FileSystemWatcher watcher = new FileSystemWatcher(path, "*.xml");
            // Only last-write changes raise events, so creating, renaming or deleting a file alone
            // triggers nothing here. A single save can raise more than one Changed event, so
            // InsertFile may receive the same path repeatedly.
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.Changed += new FileSystemEventHandler(OnChanged);

            watcher.EnableRaisingEvents = true;
        }

        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            InternLog.Log("Datei: " + e.FullPath + " " + e.ChangeType, InternLog.Level.DBG);
            DBManager.InsertFile(e.FullPath);
        }
        public void OnStart(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            FileInfo[] xmlFiles = dir.GetFiles("*.xml");
            // Oldest first, so entries reach the database in the order the files were created.
            List<FileInfo> SortedList = xmlFiles.OrderBy(x => x.CreationTime).ToList();
            
            if(SortedList.Count != 0)
            {
                foreach(var x in SortedList)
                {
                    InternLog.Log("Datei: " + x.Name + " " + x.CreationTime, InternLog.Level.DBG);
                    DBManager.InsertFile(x.FullName);
                }

            }
        }
        public bool ContainsXmlFiles( string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            // Looks at the top directory only; subfolders are not searched.
            FileInfo[] xmlFiles = dir.GetFiles("*.xml");
            if(xmlFiles.Length != 0)
            {
                return true;
            }
            return false;
        }
    }
}
