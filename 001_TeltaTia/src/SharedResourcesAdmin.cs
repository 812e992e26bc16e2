using System.Drawing;

/// <summary>
/// Images shared by the admin console's panels.
/// </summary>
internal static class SharedResourcesAdmin
{
    /// <summary>
    /// The Mail Monitoring icon: a blank (transparent) 16x16 placeholder image, new on each read
    /// as a resource lookup gives it.
    /// </summary>
    internal static Bitmap MailMonitor16x16
    {
        get
        {
            return new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }
    }
}
