/*
 * Shows a busy indicator by cutting an image strip into equal frames held in an image list. While
 * animation is on, a 50 ms timer advances the frame index and invalidates the control, and OnPaint
 * draws that frame at the top-left corner. Set AnimationSize before AnimationImage, because the
 * strip is cut at the frame size in effect when the image is assigned. Turning Animate off stops
 * the timer and leaves the control blank on the next paint.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GarroRix
{
    /// <summary>
    /// Wait Animation user control.
    /// </summary>
    public class WaitAnimation : UserControl
    {
        private ImageList imageList1;
        private System.Windows.Forms.Timer timer1;
        private Image theImage = null;
        private bool animating = false;
        private int currentFrame = 0;
        /// <summary>
        /// Default constructor.
        /// </summary>
        public WaitAnimation()
        {
            InitializeComponent();
            this.DoubleBuffered = true;
            // A transparent background lets the parent show around the frames.
            BackColor = Color.Transparent;
        }
        /// <summary>
        /// The Animation Image.
        /// </summary>
        public Image AnimationImage
        {
            get
            {
                return theImage;
            }
            set
            {
                theImage = value;
                // AddStrip appends frames that are each ImageSize wide, so the existing frames are
                // cleared first and assigning another image replaces them. Assigning null stops
                // painting, because both the tick and OnPaint need a non-null image.
                imageList1.Images.Clear();
                if(theImage != null)imageList1.Images.AddStrip(theImage);
            }
        }
        /// <summary>
        /// The size of the animation.
        /// </summary>
        public Size AnimationSize
        {
            get
            {
                return imageList1.ImageSize;
            }
            set
            {
                imageList1.ImageSize = value;
            }
        }
        /// <summary>
        /// Enables the animation.
        /// </summary>
        public bool Animate
        {
            get
            { 
                return animating; 
            }
            set
            {
                animating = value;
                // The frame index is not reset, so turning animation back on resumes from the last
                // frame shown.
                timer1.Enabled = value;
                this.Invalidate();
            }
        }
        /// <summary>
        /// Performs an action on ticking of the animation timer.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">EventArgs</param>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (!animating) return;
            if (theImage == null) return;                
            currentFrame++;
            // The index wraps to 0. With a four-frame strip the sequence is 0, 1, 2, 3, 0,
            // 1, 2, 3, so every frame is shown on each loop.
            if (!(currentFrame < imageList1.Images.Count)) currentFrame = 0;
            this.Invalidate();
        }
        /// <summary>
        /// Performs the OnPaint action.
        /// </summary>
        /// <param name="e">PaintEventArgs</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (!animating) return;
            if (theImage == null) return;
            // Keeps the indexer from being called with currentFrame past the last frame.
            if (!(imageList1.Images.Count > currentFrame)) return;
            e.Graphics.DrawImageUnscaled(imageList1.Images[currentFrame] as Image,0,0);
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
            // components owns the image list and the timer, so disposing it stops the timer and
            // releases the frames.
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
            this.components = new System.ComponentModel.Container();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(32, 32);
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // timer1
            // 
            this.timer1.Interval = 50;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // WaitAnimation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "WaitAnimation";
            this.Size = new System.Drawing.Size(44, 41);
            this.ResumeLayout(false);

        }

        #endregion

    }
}
