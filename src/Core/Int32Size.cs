namespace Zalvovex.Core
{
    /// <summary>
    /// A width and height in whole numbers.
    /// </summary>
    public struct Int32Size
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public Int32Size(int width, int height)
            : this()
        {
            Width = width;
            Height = height;
        }
    }
}
