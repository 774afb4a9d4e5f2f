/*
 * Collects file paths, one per line, in a temporary list file under the toindex folder of the user
 * data path, and publishes the list by renaming it to a random .mlst name. open must be called
 * before addMail, because addMail writes through the writer that open creates. Every 50 paths,
 * addMail closes the list, which publishes it, and starts a new one.
 */
using System;
using System.Linq;
using System.IO;
using LorraNo.Helpers;

namespace LorraNo.Shared
{
    public class MailListWriter
    {
        String rootPath;
        StreamWriter wr;
        String tmpName;
        int count = 0;

        public MailListWriter()
        {
            rootPath = Utils.userDataPath() + "\\toindex\\";
            tmpName = rootPath + "index_file_list.tmp";
        }

        public void addMail(String path)
        {
            lock (this)
            {
                wr.WriteLine(path);
                // The count is checked after the write, so each rolled file holds 50 paths.
                if (++count >= 50)
                {
                    close();
                    open();
                }
            }
        }

        public bool open()
        {
            if (wr != null)
            {
                return true;
            }
            DirectoryInfo dir = new DirectoryInfo(rootPath);
            if (!dir.Exists)
            {
                dir.Create();
            }
            FileInfo f = new FileInfo(tmpName);
            // Append mode keeps any lines already in the temp file, and close later publishes them
            // along with the new ones.
            FileStream fs = f.Open(FileMode.Append, FileAccess.Write);
            wr = new StreamWriter(fs);
            return true;
        }

        public void close()
        {
            if (wr == null)
            {
                return;
            }
            wr.Close();
            wr = null;
            String f = rootPath + Guid.NewGuid().ToString("N") + ".mlst";
            FileInfo info = new FileInfo(tmpName);
            // Renames when the file holds anything, even when count is 0, so lines already in the
            // file are published too. An empty temp file stays where it is.
            if (count > 0 || info.Length > 0)
            {
                info.MoveTo(f);
            }
            count = 0;
        }
    }
}
