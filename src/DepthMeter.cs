/*
 * Draws a vertical depth gauge onto a SkiaSharp surface: a rounded background, a tick scale with
 * right-aligned labels in a left label area, one column per earlier run, a column for the current
 * run, and a highlight band around the current depth. Draw does all the painting in one call,
 * reading the private fields set by Init or the six-argument constructor. Y maps depths to pixel
 * offsets and FormatDepth prints scale labels. RUN_STEP carries a column index and the depths of
 * step markers for an earlier run.
 */
using System;
using System.Collections.Generic;

using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Brain {
	public class DepthMeter {
		public enum MODE { TOP, BOTTOM };
		public enum UNIT { METER, FEET };

		/// <summary>
		/// One earlier run to draw: Number picks its column and Steps holds the depths marked as
		/// dots on that column.
		/// </summary>
		public class RUN_STEP {
			private ushort number;
			private string name;
			private MODE mode;
			private List<double> steps;

			public ushort Number {
				get { return number; }
				set { number = value; }
			}

			public string Name {
				get { return name; }
				set { name = value; }
			}

			public MODE Mode {
				get { return mode; }
				set { mode = value; }
			}

			public List<double> Steps {
				get { return steps; }
				set { steps = value; }
			}

			private void Init() {
				number = 0;
				name = string.Empty;
				mode = MODE.TOP;
				steps = new List<double>();
			}

			/// <summary>
			/// Init runs first, but every field is then overwritten, so the caller's Steps list is
			/// kept by reference rather than copied.
			/// </summary>
			public RUN_STEP(ushort number, string name, MODE mode, List<double> steps) {
				Init();
				this.number = number;
				this.name = name;
				this.mode = mode;
				this.steps = steps;
			}
		}

		private MODE mode;
		private UNIT unit;
		private double minimum, maximum;
		private double stepLength;
		private ushort runs;
		private SKColor backgroundColor;

		/// <summary>
		/// Share of the surface width set aside on the left for scale labels; the remaining width
		/// is split into runs + 1 equal columns.
		/// </summary>
		private const float LABEL_AREA_WIDTH = 1f / 3f;
		private const float SCALE_LEFT_MARGIN = 0.1f;
		private const float SCALE_AREA_WIDTH = 0.9f;
		private const float SCALE_LINE_STROKE_WIDTH = 0.2f;
		private const float SCALE_TICK_STROKE_WIDTH = 0.005f;
		private const float TOP_MARGIN = 0.05f;
		private const float BOTTOM_MARGIN = 0.05f;
		private const float SELECTOR_MARGIN = 1f / 30f;

		public MODE Mode { 
			get { return mode; }
			set { mode = value; }
		}

		public UNIT Unit { get; set; }
		public double Minimum { get; set; }
		public double Maximum { get; set; }
        public double StepLenght { get; set; }
        public ushort Runs { get; set; }
		public Color BackgroundColor { set { backgroundColor = value.ToSKColor(); } }

		private void Init() {
			mode = MODE.TOP;
			unit = UNIT.METER;
			minimum = 0; maximum = 10;
			stepLength = 1;
			runs = 2;
			backgroundColor = SKColors.White;
		}

		public DepthMeter() {
			Init();
		}

		/// <summary>
		/// stepLength must be positive for Draw; the parameterless constructor gives 1.
		/// </summary>
		public DepthMeter(MODE mode, UNIT unit, double minimum, double maximum, double stepLength, ushort runs) {
			Init();
			this.mode = mode;
			this.unit = unit;
            this.minimum = minimum;
            this.maximum = maximum;
            this.stepLength = stepLength;
            this.runs = runs;
		}

		// convert the depth to the y position
		private float Y(float height, Single d, bool limit = true) {
			if (double.IsNaN(minimum) || double.IsNaN(maximum) || maximum == minimum)
				return 0.0f;
			if (limit) {
				if (d < minimum)
					d = (Single)minimum;
				if (d > maximum)
					d = (Single)maximum;
			}
			double val = (d - minimum) * (height / (maximum - minimum));
			if (limit) {
				if (val < 0)
					val = 0.0f;
				if (val > height)
					val = height;
			}
			return (Single)val;
		}

		/// <summary>
		/// Feet values are metres times 3.28084 with one decimal, so 2 gives "6.6"; metres use two
		/// decimals, so 2 gives "2.00".
		/// </summary>
		private string FormatDepth(double value) {
			if (unit == UNIT.FEET)
				return (value * 3.28084).ToString("#0.0");
			else
				return value.ToString("#0.00");
		}

		public void Draw(SKPaintSurfaceEventArgs e, ushort run, double depth, List<DepthMeter.RUN_STEP> runsStep = null) {
			// clear the surface
			e.Surface.Canvas.Clear();

			// scale area
			float top = e.Info.Height * TOP_MARGIN;
			// Leaves 5% of the height above and below the scale, so a 1000 px surface gives top 50
			// and height 900.
			float height = e.Info.Height - ((e.Info.Height * TOP_MARGIN) + (e.Info.Height * BOTTOM_MARGIN));

			// define a rounded rectangle background
			using (SKPaint paint = new SKPaint()) {
				paint.Color = backgroundColor;
				e.Surface.Canvas.DrawRoundRect(new SKRect(0, 0, e.Info.Width, e.Info.Height), e.Info.Width * TOP_MARGIN, e.Info.Width * TOP_MARGIN, paint);
			}

			// draw the rotated scale within the upper left corner
			using (SKPaint paint = new SKPaint()) {
				// Example: width 600 and runs 2 give labelWidth 200 and three columns of about
				// 133.3 px.
				float itemWidth = (e.Info.Width - (e.Info.Width * LABEL_AREA_WIDTH)) / (runs + 1);
                float labelWidth = e.Info.Width * LABEL_AREA_WIDTH;
                paint.IsAntialias = true;
				paint.Color = SKColors.Gray;
				paint.StrokeCap = SKStrokeCap.Round;

                // scale line
                paint.StrokeWidth = itemWidth * SCALE_LINE_STROKE_WIDTH;
				// Moving back by half the stroke puts the thick scale line's right edge at the end
				// of the first column.
				float left = labelWidth + itemWidth - paint.StrokeWidth / 2;
				e.Surface.Canvas.DrawLine(left, top + 0, left, top + height, paint);

				// scale ticks short and long
				paint.StrokeWidth = height * SCALE_TICK_STROKE_WIDTH;
				tpBrowseReadings.Ticks ticks = new tpBrowseReadings.Ticks((Single)minimum, (Single)maximum);
				Single value;
				float maxLabelWidth = 0;
				int index = 0;
				// Post-increment means index is already odd for the first tick, so ticks alternate
				// short (itemWidth/5) and long (3 * itemWidth/5), starting short. A leading space
				// is measured so the widest label keeps a gap.
				while ((value = ticks.getTick(index++)) <= maximum) {
					float width = paint.MeasureText(" " + FormatDepth(value));
					if (maxLabelWidth < width)
						maxLabelWidth = width;
					float y = Y(height, value);
					float len = ((index & 1) == 0 ? 3f : 1f) * itemWidth / 5;
					e.Surface.Canvas.DrawLine(left, top + y, left - len, top + y, paint);
				}
				// Scales the text so the widest measured label exactly fills labelWidth; if
				// labelWidth is 200 and the widest label measures 50, the text size is multiplied
				// by 4.
				if (maxLabelWidth != 0)
					paint.TextSize = labelWidth * paint.TextSize / maxLabelWidth;

				// scale labels
				index = 0;
				while ((value = ticks.getTick(index++)) <= maximum) {
					string text = FormatDepth(value);
					float y = Y(height, value);
					// Right-aligns each label to the label area and shifts it down by half the
					// x-height so it sits centred on its tick.
					e.Surface.Canvas.DrawText(text, labelWidth - paint.MeasureText(text), top + y + paint.FontMetrics.XHeight / 2, paint);
				}
			}

			using (SKPaint paint = new SKPaint()) {
				paint.IsAntialias = true;
				paint.StrokeCap = SKStrokeCap.Round;

                float itemWidth, left, y1, y2, y;

                // A null list draws no earlier runs. Each run's column starts Number + 1 columns
                // after the label area; the bar is 80% of a column wide, and its centre is placed
                // one column width further right minus half the stroke.
                foreach (RUN_STEP rs in runsStep ?? new List<RUN_STEP>())
                {
                    itemWidth = (e.Info.Width - (e.Info.Width * LABEL_AREA_WIDTH)) / (runs + 1);
                    left = (e.Info.Width * LABEL_AREA_WIDTH) + (itemWidth * (rs.Number + 1));
                    paint.StrokeWidth = itemWidth - (itemWidth / 5);
                    paint.Color = new SKColor(0, 100, 182);
                    // runs line
                    y1 = 0; y2 = height;
                    e.Surface.Canvas.DrawLine(left + itemWidth - paint.StrokeWidth / 2, top + y1, left + itemWidth - paint.StrokeWidth / 2, top + y2, paint);

                    // runs steps indicator
                    foreach (Single value in rs.Steps)
                    {
                        paint.Color = new SKColor(119, 188, 116);
                        // Step values are negated before mapping, matching how the current depth
                        // is drawn below; out-of-range steps are clamped to the scale ends.
                        y = Y(height, -value);
                        e.Surface.Canvas.DrawCircle(left + itemWidth - paint.StrokeWidth / 2, top + y, paint.StrokeWidth / 3, paint);
                    }
                }

                itemWidth = (e.Info.Width - (e.Info.Width * LABEL_AREA_WIDTH)) / (runs + 1);
				left = (e.Info.Width * LABEL_AREA_WIDTH) + (itemWidth * (run + 1));

                // current run line
                paint.Color = new SKColor(0, 122, 204);
				paint.StrokeWidth = itemWidth - (itemWidth / 5);
                if (mode == MODE.BOTTOM)
                {
                    // In BOTTOM mode the current bar rises from the scale bottom up to the depth;
                    // otherwise it hangs from the top down to it.
                    y1 = height; y2 = Y(height, (Single)(-depth));
                }
                else
                {
                    y1 = 0; y2 = Y(height, (Single)(-depth));
                }
				e.Surface.Canvas.DrawLine(left + itemWidth - paint.StrokeWidth / 2, top + y1, left + itemWidth - paint.StrokeWidth / 2, top + y2, paint);

				// draw the steps
				paint.Color = new SKColor(141, 210, 138);
                if (mode == MODE.BOTTOM)
                {
                    // Dots run from maximum upward in stepLength steps while still below -depth;
                    // maximum 10, step 1 and depth -7.5 give dots at 10, 9 and 8.
                    for (Double d = maximum; d > -depth; d -= stepLength)
                    {
                        y = Y(height, (Single)d);
                        e.Surface.Canvas.DrawCircle(left + itemWidth - paint.StrokeWidth / 2, top + y, paint.StrokeWidth / 3, paint);
                    }
                }
                else
                {
                    // Dots start one step below the top; step 1 and depth -3.5 give dots at 1, 2
                    // and 3.
                    for (int i = 1; i * stepLength < -depth; i++)
                    {
                        y = Y(height, (Single)(i * stepLength));
                        e.Surface.Canvas.DrawCircle(left + itemWidth - paint.StrokeWidth / 2, top + y, paint.StrokeWidth / 3, paint);
                    }
                }

				// draw selection area and depth label
				float topDepth = Y(height, (Single)(-(depth + stepLength / 2)), limit: false);
				float bottomDepth = Y(height, (Single)(-(depth - stepLength / 2)), limit: false);
				paint.Color = new SKColor(224, 224, 224, 100);
				float margin = e.Info.Width * SELECTOR_MARGIN;
				e.Surface.Canvas.DrawRoundRect(new SKRect(margin, top + topDepth, e.Info.Width - margin, top + bottomDepth), (bottomDepth - topDepth) / 4, (bottomDepth - topDepth) / 4, paint);
			}
		}
	}
}
