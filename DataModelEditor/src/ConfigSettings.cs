namespace Korzh.EasyQuery.WinForms.ModelEditor
{
    /// <summary>
    /// The editor's saved settings: the main window's position and size (settings.json).
    /// </summary>
    public class ConfigSettings
    {
        public int PositionX { get; set; }

        public int PositionY { get; set; }

        public int SizeX { get; set; }

        public int SizeY { get; set; }

        /// <summary>
        /// Copies the values of another instance; a null source changes nothing.
        /// </summary>
        public void CopyFrom(ConfigSettings source)
        {
            if (source == null)
                return;

            PositionX = source.PositionX;
            PositionY = source.PositionY;
            SizeX = source.SizeX;
            SizeY = source.SizeY;
        }
    }
}
