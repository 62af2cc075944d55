namespace WelvaVik.Properties
{
    /// <summary>
    /// The strongly typed access to Resource1.resx.
    /// </summary>
    internal class Resource1
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("WelvaVik.Properties.Resource1", typeof(Resource1).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap MELDAREX_48
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("MELDAREX_48"); }
        }
    }
}
