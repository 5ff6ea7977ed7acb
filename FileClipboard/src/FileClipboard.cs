/*
 * Moves file-drop lists between the Windows clipboard and the standard streams as JSON string
 * arrays: "read" prints the clipboard's list, and "write" reads a list from stdin and puts it on
 * the clipboard. Exit code 0 means success, 1 a wrong argument and 2 any exception.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Web.Script.Serialization;

class FileClipboard
{
    /// <summary>
    /// Clipboard access needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "read")
            {
                var serializer = new JavaScriptSerializer();
                // When the clipboard holds no file list, an empty array is printed as [].
                var list = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList()
                                                            : new StringCollection();
                string[] files = new string[list.Count];
                list.CopyTo(files, 0);
                Console.Write(serializer.Serialize(files));
                return 0;
            }
            else if (args.Length == 1 && args[0] == "write")
            {
                var serializer = new JavaScriptSerializer();
                var json = Console.In.ReadToEnd();
                // Malformed JSON throws here, so the program exits with code 2.
                var files = serializer.Deserialize<string[]>(json);
                var list = new StringCollection();
                list.AddRange(files);
                Clipboard.SetFileDropList(list);
                return 0;
            }
            else{
				return 1;
			}
        }
        catch
        {
            return 2;
        }
    }
}
