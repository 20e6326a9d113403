/*
 * Names a JavaScript resource file that a group supplies; its MIME type is fixed and it never
 * loads globally.
 */
namespace BiPortal.Classes.BuiltInTypes
{
    public class BuiltInResourceFile
    {
        public string FileName { get; private set; }
        public string MimeType => "text/javascript";
        public bool LoadGlobal => false;

        public BuiltInResourceFile(string fileName)
        {
            FileName = fileName;
        }
    }
}
