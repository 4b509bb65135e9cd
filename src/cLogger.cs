/*
 * Static file logger that appends timestamped lines to a single file in a Logs folder under the
 * current directory. The static constructor sets the defaults and creates the folder and an empty
 * file; Add writes lines whose level is within Limite, and RevisarLongitud rotates the file into
 * numbered copies once it grows past FileSize bytes.
 */
using System;

namespace DORRETIX
{
    /// <summary>
    /// Summary description for Logger.
    /// </summary>
    public class cLogger
    {

        private static string s_path;
        private static string s_name;
        private static long i_fileSize;
        private static int i_nfile;
        private static int i_limite;


        /// <summary>
        /// The folder is based on the working directory at first use of the class, not on the
        /// executable location.
        /// </summary>
        static cLogger()
        {
            Name = "TORRINIX.log";
            Path = System.IO.Directory.GetCurrentDirectory()+ "\\Logs";
            // The size limit is in bytes, compared with the file length in RevisarLongitud.
            FileSize = 1000;
            NFile = 5;
            Limite = 10;

            if (System.IO.Directory.Exists(Path) == false)
                System.IO.Directory.CreateDirectory(Path);

           if (System.IO.File.Exists(Path + "\\"+Name) == false)
           {
               System.IO.FileStream stream = new System.IO.FileStream(Path + "\\"+ Name, System.IO.FileMode.CreateNew);
               stream.Close();
           }
        }

        public static string Name
        {
            get { return s_name; }
            set { s_name = value; }
        }
        public static string Path
        {
            get { return s_path; }
            set { s_path = value; }
        }

        public static long FileSize
        {
            get{return i_fileSize;}
            set{i_fileSize = value;}
        }

        public static int NFile
        {
            get { return i_nfile; }
            set { i_nfile = value; }
        }

        public static int Limite
        {
            get { return i_limite; }
            set { i_limite = value; }
        }



        /// <summary>
        /// Opens and closes the file on each call, so every line is written out at once; with
        /// Limite 10, a level 11 message is dropped, and write errors are swallowed.
        /// </summary>
        public static void Add(string input, int level)
        {
            try
            {

                System.IO.StreamWriter stream = new System.IO.StreamWriter(Path + "\\"+ Name, true);
                if (level <= Limite)
                    stream.WriteLine(System.DateTime.Now + " :  " + input);

                stream.Close();
            }
            catch (Exception er)
            {
                string m = er.Message;
            }

        }

        /// <summary>
        /// With NFile 5, max is 3: Name_3 is deleted, then _2 to _3, _1 to _2 and _0 to _1, and the
        /// live file becomes _0. Descending order keeps each target name free; the next Add creates
        /// a new live file.
        /// </summary>
        public static void RevisarLongitud()
        {
            System.IO.FileInfo archivo = new System.IO.FileInfo(Path + "\\" + Name);

            try
            {
                if (archivo.Length > FileSize)
                {
                    // if length bigger than filesize rename loggers
                    int max = NFile - 2;
                    for (int i = max; i >= 0; i--)
                    {
                        // if file cur_num exist rename loggers files
                        if (System.IO.File.Exists(Path + "\\" + Name + "_" + System.Convert.ToString(i,10)))
                            if (i == max)
                                // if file is max then delete
                                System.IO.File.Delete(Path + "\\" + Name + "_" + System.Convert.ToString(i, 10));
                            else
                                // rename file to cur_num+1
                                System.IO.File.Move(Path + "\\" + Name + "_" + System.Convert.ToString(i), Path + "\\" + Name + "_" + System.Convert.ToString(i + 1, 10));
                    }

                    // rename file
                    archivo.MoveTo(Path + "\\" + Name + "_0");

                }
            }
            catch (Exception er)
            {
                string m = er.Message;
            }
        }

  
    }
}
