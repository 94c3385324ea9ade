using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Pantheon.XNA
{
    /// <summary>
    /// Draws on a virtual canvas of contentWidth x contentHeight that is scaled to the window of
    /// width x height: with keepAspect by one factor and centered, else stretched. Positions and
    /// sizes are given, and areas returned, in canvas units.
    /// </summary>
    public class Display
    {
        public bool keepAspect;
        public SpriteBatch spriteBatch;
        public SpriteFont font;
        public int width, height;
        public int contentWidth, contentHeight;
        private Texture2D pixel;

        private Vector2 Scale()
        {
            Vector2 scale = new Vector2((float)width / contentWidth, (float)height / contentHeight);
            if (keepAspect)
                scale.X = scale.Y = System.Math.Min(scale.X, scale.Y);
            return scale;
        }

        private Vector2 Offset()
        {
            Vector2 scale = Scale();
            return new Vector2((width - contentWidth * scale.X) / 2, (height - contentHeight * scale.Y) / 2);
        }

        /// <summary>
        /// The canvas point under a window point.
        /// </summary>
        public Point GetPoint(Point windowPoint)
        {
            Vector2 scale = Scale(), offset = Offset();
            return new Point((int)((windowPoint.X - offset.X) / scale.X), (int)((windowPoint.Y - offset.Y) / scale.Y));
        }

        /// <summary>
        /// The area a Draw call returned (x, y, width, height), as a rectangle.
        /// </summary>
        public Rectangle GetRectangle(Vector4 area)
        {
            return new Rectangle((int)area.X, (int)area.Y, (int)area.Z, (int)area.W);
        }

        public Vector4 DrawImage(Texture2D image, Anchor position, Color color)
        {
            return DrawImage(image, position, image.Bounds, color);
        }

        /// <summary>
        /// Draws a part of the image at its own size in canvas units.
        /// </summary>
        public Vector4 DrawImage(Texture2D image, Anchor position, Rectangle source, Color color)
        {
            return Draw(image, position, source, new Vector2(source.Width, source.Height), 0, color);
        }

        public Vector4 DrawImage(Texture2D image, Anchor position, Vector2 size, Color color)
        {
            return Draw(image, position, image.Bounds, size, 0, color);
        }

        /// <summary>
        /// Draws the image at the given size, turned by rotation radians about its center.
        /// </summary>
        public Vector4 DrawImage(Texture2D image, Anchor position, Vector2 size, float rotation, Color color)
        {
            return Draw(image, position, image.Bounds, size, rotation, color);
        }

        public void DrawString(string text, Anchor position, float scale, Color color)
        {
            Vector2 canvasScale = Scale(), offset = Offset();
            Vector2 corner = position.Corner(font.MeasureString(text) * scale);
            spriteBatch.DrawString(font, text, offset + corner * canvasScale, color, 0, Vector2.Zero, canvasScale * scale, SpriteEffects.None, 0);
        }

        public void DrawBox(Anchor position, Vector2 size, Color color)
        {
            if (pixel == null)
            {
                pixel = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
                pixel.SetData(new[] { Color.White });
            }
            Draw(pixel, position, pixel.Bounds, size, 0, color);
        }

        private Vector4 Draw(Texture2D image, Anchor position, Rectangle source, Vector2 size, float rotation, Color color)
        {
            Vector2 scale = Scale(), offset = Offset();
            Vector2 corner = position.Corner(size);
            Vector2 center = offset + (corner + size / 2) * scale;
            Rectangle destination = new Rectangle((int)center.X, (int)center.Y, (int)(size.X * scale.X), (int)(size.Y * scale.Y));
            spriteBatch.Draw(image, destination, source, color, rotation, new Vector2(source.Width / 2f, source.Height / 2f), SpriteEffects.None, 0);
            return new Vector4(corner.X, corner.Y, size.X, size.Y);
        }
    }

    /// <summary>
    /// A canvas position and the point of the drawn area it names.
    /// </summary>
    public abstract class Anchor
    {
        public float x, y;

        protected Anchor(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// The top-left corner of an area of the given size placed at this position.
        /// </summary>
        public abstract Vector2 Corner(Vector2 size);
    }

    public class TopLeft : Anchor
    {
        public TopLeft(float x, float y) : base(x, y) { }

        public override Vector2 Corner(Vector2 size)
        {
            return new Vector2(x, y);
        }
    }

    public class Centered : Anchor
    {
        public Centered(float x, float y) : base(x, y) { }

        public override Vector2 Corner(Vector2 size)
        {
            return new Vector2(x - size.X / 2, y - size.Y / 2);
        }
    }
}
