namespace SydeRen
{    
    /// <summary>
    /// Target hardware:FLASH, USB or FTP, etc.
    /// </summary>
    public enum TargetHW 
    { 
        FLASH, 
        USB, 
        FTP, 
        HTTP,
        HttpProxy,
    }
}
