/*
 * Hosts rendering inside a WinForms control. Creating the control builds a device bound to the
 * control's handle, registers the control as the graphics service, raises DeviceCreated and calls
 * Initialize. Each paint resets the device if the client size changed and remakes both render
 * targets at that size. It then binds one target, calls Draw, and copies that target to the back
 * buffer before presenting. ApplyEffect swaps the two targets, so the object held in frameTarget
 * can change during a single frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Pantheon.XNA
{
    /// <summary>
    /// A WinForms control that owns a graphics device drawing into its own window handle.
    /// Subclasses load content in Initialize and draw a frame in Draw; each frame is drawn into a
    /// render target first, so ApplyEffect can run a full-screen effect over what is drawn so
    /// far. The input callbacks are raised by Input.Update and do nothing here.
    /// </summary>
    public abstract class XNADeviceControl : System.Windows.Forms.Control, IGraphicsDeviceService
    {
        /// <summary>
        /// Backs Services; the only entry, IGraphicsDeviceService, is added once the device exists.
        /// </summary>
        private GameServiceContainer services = new GameServiceContainer();
        private RenderTarget2D frameTarget;
        private RenderTarget2D effectTarget;
        /// <summary>
        /// Used only to copy whole targets: plainly in OnPaint, and through an effect in
        /// ApplyEffect.
        /// </summary>
        private SpriteBatch effectBatch;

        public GraphicsDevice GraphicsDevice { get; private set; }

        public IServiceProvider Services { get { return services; } }

        public event EventHandler<EventArgs> DeviceCreated;
        public event EventHandler<EventArgs> DeviceDisposing;
        public event EventHandler<EventArgs> DeviceReset;
        public event EventHandler<EventArgs> DeviceResetting;

        protected abstract void Initialize();

        protected abstract void Draw();

        protected override void OnCreateControl()
        {
            // In the designer no device is made, so GraphicsDevice stays null and OnPaint only
            // clears to black.
            if (!DesignMode)
            {
                PresentationParameters parameters = new PresentationParameters();
                // Clamped to at least one pixel, so a control created at 0 x 0 gets a 1 x 1 back
                // buffer; OnPaint later resizes it to the real client size.
                parameters.BackBufferWidth = Math.Max(ClientSize.Width, 1);
                parameters.BackBufferHeight = Math.Max(ClientSize.Height, 1);
                parameters.DeviceWindowHandle = Handle;
                // With Immediate, Present does not wait for the vertical refresh.
                parameters.PresentationInterval = PresentInterval.Immediate;
                GraphicsDevice = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, parameters);
                effectBatch = new SpriteBatch(GraphicsDevice);
                services.AddService(typeof(IGraphicsDeviceService), this);
                if (DeviceCreated != null) DeviceCreated(this, EventArgs.Empty);
                // Initialize runs after the service is registered and DeviceCreated is raised, so
                // content loaded there can use both the device and Services.
                Initialize();
            }
            base.OnCreateControl();
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // With no device or an empty client area nothing is rendered; the GDI clear covers the
            // area, since OnPaintBackground draws nothing.
            if (GraphicsDevice == null || ClientSize.Width == 0 || ClientSize.Height == 0)
            {
                e.Graphics.Clear(System.Drawing.Color.Black);
                return;
            }
            // A resize shows up here as a back-buffer size mismatch. The device is reset with a
            // copy of its parameters in which only width and height change, and DeviceResetting
            // and DeviceReset are raised around the reset.
            if (GraphicsDevice.PresentationParameters.BackBufferWidth != ClientSize.Width || GraphicsDevice.PresentationParameters.BackBufferHeight != ClientSize.Height)
            {
                if (DeviceResetting != null) DeviceResetting(this, EventArgs.Empty);
                PresentationParameters parameters = GraphicsDevice.PresentationParameters.Clone();
                parameters.BackBufferWidth = ClientSize.Width;
                parameters.BackBufferHeight = ClientSize.Height;
                GraphicsDevice.Reset(parameters);
                if (DeviceReset != null) DeviceReset(this, EventArgs.Empty);
            }
            // Both targets are remade together whenever frameTarget's size differs, because
            // ApplyEffect draws one into the other at full size.
            if (frameTarget == null || frameTarget.Width != ClientSize.Width || frameTarget.Height != ClientSize.Height)
            {
                if (frameTarget != null) frameTarget.Dispose();
                if (effectTarget != null) effectTarget.Dispose();
                // ApplyEffect binds a target again after drawing into the other, so both keep their contents.
                frameTarget = new RenderTarget2D(GraphicsDevice, ClientSize.Width, ClientSize.Height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
                effectTarget = new RenderTarget2D(GraphicsDevice, ClientSize.Width, ClientSize.Height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            }

            // Draw runs with frameTarget bound; any ApplyEffect call inside it rebinds whichever
            // target then holds the frame, so the copy below reads the final result.
            GraphicsDevice.SetRenderTarget(frameTarget);
            Draw();
            GraphicsDevice.SetRenderTarget(null);
            // Opaque blending makes the frame replace the back buffer's pixels instead of mixing
            // with them.
            effectBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
            effectBatch.Draw(frameTarget, Vector2.Zero, Color.White);
            effectBatch.End();
            GraphicsDevice.Present();
        }

        /// <summary>
        /// Redraws the frame drawn so far through the effect's current technique; drawing then
        /// goes on over the result.
        /// </summary>
        public void ApplyEffect(Effect effect)
        {
            // The effect reads frameTarget while writing into effectTarget; the swap below makes
            // that output the frame Draw goes on with.
            GraphicsDevice.SetRenderTarget(effectTarget);
            effectBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null, effect);
            effectBatch.Draw(frameTarget, Vector2.Zero, Color.White);
            effectBatch.End();
            RenderTarget2D drawn = frameTarget;
            frameTarget = effectTarget;
            effectTarget = drawn;
            // Rebinding lets Draw keep drawing on top of the effect's output; PreserveContents
            // keeps those pixels through the rebind.
            GraphicsDevice.SetRenderTarget(frameTarget);
        }

        /// <summary>
        /// Empty so WinForms paints no background under the device's output.
        /// </summary>
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Only runs once a device exists. DeviceDisposing is raised first, while the device is
            // still usable, and the targets, batch and device are disposed after it.
            if (disposing && GraphicsDevice != null)
            {
                if (DeviceDisposing != null) DeviceDisposing(this, EventArgs.Empty);
                if (frameTarget != null) frameTarget.Dispose();
                if (effectTarget != null) effectTarget.Dispose();
                effectBatch.Dispose();
                GraphicsDevice.Dispose();
                // Cleared so a later OnPaint or a repeated Dispose sees no device.
                GraphicsDevice = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Default input handlers that do nothing; a subclass overrides only the ones it needs.
        /// </summary>
        public virtual void KeyPressed(Keys key) { }
        public virtual void KeyReleased(Keys key) { }
        public virtual void MouseLeftKeyPressed() { }
        public virtual void MouseLeftKeyReleased() { }
        public virtual void MouseMiddleKeyPressed() { }
        public virtual void MouseMiddleKeyReleased() { }
        public virtual void MouseRightKeyPressed() { }
        public virtual void MouseRightKeyReleased() { }
        public virtual void MouseKeyPressed(Input.MouseButton button) { }
        public virtual void MouseKeyReleased(Input.MouseButton button) { }
        public virtual void MouseWheelMoved(int steps) { }
        public virtual void MouseMoved(Point position) { }
        public virtual void MouseMovedBy(Point distance) { }
        public virtual void GamePadButtonPressed(int index, Input.GamePadKeys key) { }
        public virtual void GamePadButtonReleased(int index, Input.GamePadKeys key) { }
        public virtual void GamePadLeftThumbStickMovedBy(int index, Vector2 distance) { }
        public virtual void GamePadRightThumbStickMovedBy(int index, Vector2 distance) { }
    }
}
