/*
 * Builds a group panel for one target photo: the photo's thumbnail becomes the header, and other
 * thumbnails are kept in a wrap panel sorted by CompareInfo. GetTimeSpan measures how far a
 * photo's capture time lies from the target's. A null target gives a panel with no header.
 */
using System;
using System.Windows.Controls;

namespace Zalvovex.Core
{
    public class TargetPanel : LineGroupBox, ISelectable
    {
        public ExactImage SelectableImage { get; set; }
        public Canvas ImagePanel { get; set; }
        public Photo TargetPhoto { get; set; }
        public WrapPanel ContPanel { get; set; }

        public TargetPanel(Photo targetPhoto)
        {
            Content = ContPanel = new WrapPanel();

            Margin = targetPhoto == null ? Macro.GroupMarginNone : Macro.GroupMargin;

            if (targetPhoto != null)
            {
                TargetPhoto = targetPhoto;

                SelectableImage = new ExactImage(targetPhoto.Info.TargetThumbnail) { IsEmbedded = true };
                // Setting Header makes the frame lines visible; the canvas is sized from the
                // thumbnail's pixel size through Tool.GetLogicSize.
                Header = ImagePanel = new Canvas() { Width = Tool.GetLogicSize(SelectableImage.PixelWidth), Height = Tool.GetLogicSize(SelectableImage.PixelHeight) };
                ImagePanel.Children.Add(SelectableImage);
                SelectableImage.MouseMove += (System.Windows.Application.Current.MainWindow as MainWindow).MouseMoveMethod;
                SelectableImage.MouseLeave += (System.Windows.Application.Current.MainWindow as MainWindow).MouseLeaveMethod;
                SelectableImage.MouseLeftButtonDown += (System.Windows.Application.Current.MainWindow as MainWindow).LeftButtonDown;
            }
        }

        public void AddThumbnail(Thumbnail thumbnail)
        {
            int i = 0;
            // The new thumbnail goes before the first child it sorts strictly below, so equal
            // thumbnails keep their arrival order; every child must be a Thumbnail for the cast.
            for (; i < ContPanel.Children.Count; i++)
                if (thumbnail.Photo.Info.CompareInfo((ContPanel.Children[i] as Thumbnail).Photo.Info) < 0)
                    break;
            ContPanel.Children.Insert(i, thumbnail);

            thumbnail.Photo.SetCat(TargetPhoto == null ? null : TargetPhoto.Target.GetCat());
        }

        public TimeSpan GetTimeSpan(CameraInfo bInfo)
        {
            // One tick below MaxValue, so a panel without a target compares closer than any
            // incomparable photo yet farther than any real match.
            if (TargetPhoto == null)
                return TimeSpan.MaxValue - TimeSpan.FromTicks(1);

            if (TargetPhoto.Info.FileHashCode == bInfo.FileHashCode)
                return TimeSpan.Zero;

            if (TargetPhoto.Info.Model == null || TargetPhoto.Info.Original == null || bInfo.Model == null || bInfo.Original == null)
                return TimeSpan.MaxValue;

            if (!TargetPhoto.Info.Model.Equals(bInfo.Model))
                return TimeSpan.MaxValue;

            // Equal times on different files give one tick, which keeps zero for the same file.
            if (TargetPhoto.Info.Original.Value.Equals(bInfo.Original.Value))
                return TimeSpan.FromTicks(1);

            // The distance is the same whether the photo was taken before or after the reference.
            return (TargetPhoto.Info.Original.Value - bInfo.Original.Value).Duration();
        }
    }
}
