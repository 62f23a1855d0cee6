/*
 * Draws a spin control's up element in the system visual style and switches its state as the mouse
 * enters, leaves, presses and releases, and as the control is enabled or disabled. Each event
 * handler replaces both renderer fields with new ones for the matching state and then invalidates
 * the control, so OnPaint repaints from the current up renderer. The isHot flag keeps the hover
 * state across a press, so a release can go back to the hot look.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace GarroRix
{
    /// <summary>
    /// UpDown spin button user control.
    /// </summary>
    public class SpinButton : UserControl
    {
        /// <summary>
        /// Renderers for the current state. They stay null when visual styles are off or the spin
        /// element is undefined at construction, and OnPaint then draws nothing.
        /// </summary>
        private VisualStyleRenderer rendererUp = null;
        private VisualStyleRenderer rendererDown = null;
        /// <summary>
        /// Set on mouse enter and cleared on leave. A press leaves it untouched, so MouseUp reads
        /// it to choose between the hot and the normal look.
        /// </summary>
        private bool isHot = false;
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SpinButton()
        {
            InitializeComponent();
            // Double buffering keeps the full repaint after each state change from flickering.
            this.DoubleBuffered = true;
            // Renderers are built here only when SetRenderers' checks pass. Otherwise the fields
            // keep their null default.
            SetRenderers(VisualStyleElement.Spin.Up.Normal, VisualStyleElement.Spin.Down.Normal);
        }
        /// <summary>
        /// Performs the OnPaint action of the figure.
        /// </summary>
        /// <param name="e">PaintEventArgs</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (rendererUp == null) return;
            // The element is stretched over the client area and clipped to the region Windows asks
            // to repaint.
            rendererUp.DrawBackground(e.Graphics, this.ClientRectangle, e.ClipRectangle);
        }
        /// <summary>
        /// Performs the MouseEnter action of the figure.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">EventArgs</param>
        private void SpinButton_MouseEnter(object sender, EventArgs e)
        {
            // While the control is disabled, mouse events are ignored, so the disabled look set in
            // SpinButton_EnabledChanged stays in place.
            if (!this.Enabled) return;
            SetRenderers(VisualStyleElement.Spin.Up.Hot, VisualStyleElement.Spin.Down.Hot);
            isHot = true;
            this.Invalidate();
        }
        /// <summary>
        /// Performs the MouseLeave action of the figure.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">EventArgs</param>
        private void SpinButton_MouseLeave(object sender, EventArgs e)
        {
            if (!this.Enabled) return;
            SetRenderers(VisualStyleElement.Spin.Up.Normal, VisualStyleElement.Spin.Down.Normal);
            isHot = false;
            this.Invalidate();
        }
        /// <summary>
        /// Performs the MouseDown action of the figure.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">MouseEventArgs</param>
        private void SpinButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (!this.Enabled) return;
            // The pressed look replaces the hot or normal look without changing isHot.
            SetRenderers(VisualStyleElement.Spin.Up.Pressed, VisualStyleElement.Spin.Down.Pressed);
            this.Invalidate();
        }
        /// <summary>
        /// Performs the MouseUp action of the figure.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">MouseEventArgs</param>
        private void SpinButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (!this.Enabled) return;
            // If the pointer is still over the control, isHot is true and the hot elements return.
            // Otherwise the normal ones do.
            SetRenderers(isHot ? VisualStyleElement.Spin.Up.Hot : VisualStyleElement.Spin.Up.Normal,
                isHot ? VisualStyleElement.Spin.Down.Hot : VisualStyleElement.Spin.Down.Normal);
            this.Invalidate();
        }
        /// <summary>
        /// Performs the EnabledChanged action of the figure.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">EventArgs</param>
        private void SpinButton_EnabledChanged(object sender, EventArgs e)
        {
            if (this.Enabled)
            {
                // Re-enabling always returns to the normal look, even with the pointer over the
                // control. isHot is not changed here.
                SetRenderers(VisualStyleElement.Spin.Up.Normal, VisualStyleElement.Spin.Down.Normal);
            }
            else
            {
                SetRenderers(VisualStyleElement.Spin.Up.Disabled, VisualStyleElement.Spin.Down.Disabled);
            }
            this.Invalidate();
        }
        /// <summary>
        /// Replaces both renderers when visual styles are on and both elements are defined.
        /// </summary>
        private void SetRenderers(VisualStyleElement up, VisualStyleElement down)
        {
            if (!Application.RenderWithVisualStyles || !VisualStyleRenderer.IsElementDefined(up) || !VisualStyleRenderer.IsElementDefined(down)) return;
            rendererUp = new VisualStyleRenderer(up);
            rendererDown = new VisualStyleRenderer(down);
        }
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Dispose of the object.
        /// </summary>
        /// <param name="disposing">bool</param>
        protected override void Dispose(bool disposing)
        {
            // This control's designer code never creates components, so it stays null and only the
            // base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SpinButton
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "SpinButton";
            this.Size = new System.Drawing.Size(82, 144);
            this.MouseLeave += new EventHandler(this.SpinButton_MouseLeave);
            this.MouseDown += new MouseEventHandler(this.SpinButton_MouseDown);
            this.MouseUp += new MouseEventHandler(this.SpinButton_MouseUp);
            this.EnabledChanged += new EventHandler(this.SpinButton_EnabledChanged);
            this.MouseEnter += new EventHandler(this.SpinButton_MouseEnter);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
