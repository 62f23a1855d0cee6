/*
 * Plain settable holder for a drive's name, label, type and format, each kept as a string.
 */
namespace DraveTec.CommonDefs
{
    //Define something like DriveInfo
    public class PrivitixHostDriveInfo
    {
        public string DriveName { get; set; }
        public string DriveLabel { get; set; }
        public string DriveType { get; set; }
        public string DriveFormat { get; set; }
    }
}
