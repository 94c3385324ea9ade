/*
 * A small hierarchy of screen descriptions: an empty DisplayMode base, a text variant sized in
 * characters and a bitmap variant sized in pixels. Each variant has a colour count, and
 * constructors set everything through public fields.
 */
namespace Pantheon.Emulators
{
    public class DisplayMode
    {
        public DisplayMode()
        {
        }
    }

    public class CharacterMode : DisplayMode
    {
        public int colors;
        public int characterWidth;
        public int characterHeight;

        public CharacterMode(int colors, int characterWidth, int characterHeight)
        {
            this.colors = colors;
            this.characterWidth = characterWidth;
            this.characterHeight = characterHeight;
        }
    }

    public class GraphicsMode : DisplayMode
    {
        public int colors;
        public int pixelWidth;
        public int pixelHeight;
        public int characterWidth;
        public int characterHeight;

        /// <summary>
        /// Leaves characterWidth and characterHeight at 0; the five-argument constructor is the one
        /// that fills a character grid as well.
        /// </summary>
        public GraphicsMode(int colors, int pixelWidth, int pixelHeight)
        {
            this.colors = colors;
            this.pixelWidth = pixelWidth;
            this.pixelHeight = pixelHeight;
        }

        public GraphicsMode(int colors, int pixelWidth, int pixelHeight, int characterWidth, int characterHeight)
        {
            this.colors = colors;
            this.pixelWidth = pixelWidth;
            this.pixelHeight = pixelHeight;
            this.characterWidth = characterWidth;
            this.characterHeight = characterHeight;
        }
    }
}
