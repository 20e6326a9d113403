/*
 * Report server options; Excel reports stay off unless EnableExcel is set to true.
 */
namespace BiPortal.Classes.BuiltInTypes.Pbis
{
    public class PbisSettings
    {
        public bool EnableExcel { get; set; }

        public PbisSettings()
        {
            EnableExcel = false;
        }
    }
}
