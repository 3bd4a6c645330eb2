/*
 * Shows a small, borderless, always-on-top hexagonal badge at the bottom right of the working area
 * while voice is being sent. The constructor clips the window to a hexagon and paints a layered
 * outline and a speech-bubble glyph. OnHandleCreated adds extended styles so the window lets mouse
 * input through and does not take focus. SetTransmitting shows the badge, repositioning it each
 * time, or hides it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class TransmitOverlayForm : Form
{
	/// <summary>
	/// These are the Win32 extended-window-style index and flag values passed to GetWindowLong and
	/// SetWindowLong.
	/// </summary>
	private const int GwlExStyle = -20;
	private const int WsExTransparent = 0x00000020;
	private const int WsExToolWindow = 0x00000080;
	private const int WsExNoActivate = 0x08000000;

	[DllImport("user32.dll", SetLastError = true)]
	private static extern int GetWindowLong(nint window, int index);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern int SetWindowLong(nint window, int index, int value);

	public TransmitOverlayForm()
	{
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		TopMost = true;
		StartPosition = FormStartPosition.Manual;
		BackColor = Color.FromArgb(1, 28, 34);
		Size = new Size(72, 72);
		// The translucent fill remains opaque enough for readability, while the
		// extra cyan outline and radio-wave glyph make the active-send state
		// legible against bright water, sand, weather, and game HUD backgrounds.
		Opacity = 0.88;
		// The clip polygon runs one pixel outside the painted hexagon, from 1 to 71 against 2 to
		// 70.
		using (var path = new GraphicsPath())
		{
			path.AddPolygon(new[]
			{
				new Point(36, 1),
				new Point(67, 19),
				new Point(67, 53),
				new Point(36, 71),
				new Point(5, 53),
				new Point(5, 19),
			});
			// The region removes the square corners outside the hexagon from the window.
			Region = new Region(path);
			Paint += (_, eventArgs) =>
			{
				eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

				var hexagon = new[]
				{
					new Point(36, 2),
					new Point(66, 19),
					new Point(66, 53),
					new Point(36, 70),
					new Point(6, 53),
					new Point(6, 19),
				};
				// The inner outline is inset five pixels from the painted hexagon.
				var inner = new[]
				{
					new Point(36, 7),
					new Point(61, 22),
					new Point(61, 50),
					new Point(36, 65),
					new Point(11, 50),
					new Point(11, 22),
				};

				using var fillBrush = new SolidBrush(Color.FromArgb(160, 1, 28, 34));
				using var glowPen = new Pen(Color.FromArgb(100, 80, 255, 255), 6);
				using var edgePen = new Pen(Color.FromArgb(235, 75, 244, 250), 2);
				using var glyphPen = new Pen(Color.FromArgb(190, 34, 175, 191), 1);
				using var glyphBrush = new SolidBrush(Color.FromArgb(238, 176, 255, 255));
				eventArgs.Graphics.FillPolygon(fillBrush, hexagon);
				eventArgs.Graphics.DrawPolygon(glowPen, hexagon);
				eventArgs.Graphics.DrawPolygon(edgePen, hexagon);
				eventArgs.Graphics.DrawPolygon(glyphPen, inner);

				// A character-free voice bubble with two waves to its left.
				using (var bubblePath = new GraphicsPath())
				{
					bubblePath.AddBezier(26, 25, 31, 18, 45, 18, 51, 25);
					bubblePath.AddBezier(51, 25, 55, 30, 50, 36, 44, 36);
					bubblePath.AddLine(44, 36, 50, 44);
					bubblePath.AddBezier(50, 44, 41, 48, 30, 45, 27, 39);
					bubblePath.AddLine(27, 39, 26, 25);
					bubblePath.CloseFigure();
					eventArgs.Graphics.FillPath(glyphBrush, bubblePath);
				}

				// The cutouts use the form's background colour at full alpha, so they read as
				// holes in the bubble.
				using var cutoutBrush = new SolidBrush(Color.FromArgb(255, 1, 28, 34));
				eventArgs.Graphics.FillEllipse(cutoutBrush, 35, 24, 8, 7);
				eventArgs.Graphics.FillEllipse(cutoutBrush, 46, 28, 4, 4);

				using var wavePen = new Pen(Color.FromArgb(238, 176, 255, 255), 3);
				// Each arc sweeps from 105 to 255 degrees, centred on 180, so the waves bulge to
				// the left of the bubble.
				eventArgs.Graphics.DrawArc(wavePen, 16, 27, 12, 18, 105, 150);
				eventArgs.Graphics.DrawArc(wavePen, 10, 23, 18, 26, 105, 150);
			};
		}
	}

	/// <summary>
	/// Returning true lets Show display the form without activating it.
	/// </summary>
	protected override bool ShowWithoutActivation => true;

	protected override void OnShown(EventArgs eventArgs)
	{
		base.OnShown(eventArgs);
		PositionAtBottomRight();
	}

	protected override void OnHandleCreated(EventArgs eventArgs)
	{
		base.OnHandleCreated(eventArgs);

		// WS_EX_TRANSPARENT lets all mouse events pass through to the game.
		// WS_EX_TOOLWINDOW keeps it out of the task list; NOACTIVATE prevents
		// focus or fullscreen-client capture from changing.
		int style = GetWindowLong(Handle, GwlExStyle);
		// The new flags are ORed with the existing extended style, so styles already set are kept.
		SetWindowLong(Handle, GwlExStyle, style | WsExTransparent | WsExToolWindow | WsExNoActivate);
	}

	public void SetTransmitting(bool value)
	{
		if (value)
		{
			// The badge is repositioned on every show, so it follows changes to the working area.
			PositionAtBottomRight();
			if (!Visible) Show();
		}
		else if (Visible)
		{
			Hide();
		}
	}

	private void PositionAtBottomRight()
	{
		// If there is no primary screen, this falls back to the working area of the screen under
		// the cursor.
		var area = Screen.PrimaryScreen?.WorkingArea ?? Screen.GetWorkingArea(Cursor.Position);
		// The badge sits 22 pixels in from the right edge and 20 pixels up from the bottom edge.
		Location = new Point(area.Right - Width - 22, area.Bottom - Height - 20);
	}
}
