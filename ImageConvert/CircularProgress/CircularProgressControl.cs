using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace CircularProgress
{
    //圆形进度条: 圆环上画出进度弧, 中间显示百分比
    public class CircularProgressControl : ContentView
    {
        public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(CircularProgressControl), 0.0,
            propertyChanged: (b, o, n) => ((CircularProgressControl)b).UpdateProgress());

        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        readonly Path arc = new Path { Stroke = Brush.White, StrokeThickness = 6 };
        readonly Label label = new Label { TextColor = Color.White, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };

        public CircularProgressControl()
        {
            Content = new Grid { Children = { new Ellipse { Stroke = Brush.Gray, StrokeThickness = 6 }, arc, label } };
            SizeChanged += (s, e) => UpdateProgress();
            UpdateProgress();
        }

        void UpdateProgress()
        {
            double p = System.Math.Max(0, System.Math.Min(1, Progress));
            label.Text = (int)(p * 100) + "%";
            double r = System.Math.Max(0, System.Math.Min(Width, Height) / 2 - 3);
            double a = p * 2 * System.Math.PI;
            var figure = new PathFigure { StartPoint = new Point(r + 3, 3) };
            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(r + 3 + r * System.Math.Sin(a), r + 3 - r * System.Math.Cos(a)),
                Size = new Size(r, r),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = p > 0.5
            });
            arc.Data = new PathGeometry { Figures = { figure } };
        }
    }
}
