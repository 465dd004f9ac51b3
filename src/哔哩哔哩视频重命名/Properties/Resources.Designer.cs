namespace 哔哩哔哩视频重命名.Properties
{
    /// <summary>
    /// 强类型资源类，用于查找本地化的字符串等。
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("哔哩哔哩视频重命名.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap expand
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("expand"); }
        }

        internal static global::System.Drawing.Bitmap collapse
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("collapse"); }
        }

        internal static global::System.Drawing.Bitmap empty
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("empty"); }
        }

        internal static global::System.Drawing.Bitmap mp4
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("mp4"); }
        }

        internal static global::System.Drawing.Bitmap flv
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("flv"); }
        }

        internal static global::System.Drawing.Bitmap file
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("file"); }
        }
    }
}
