using System.Drawing;
using System.Windows.Forms;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// The check that a host page runs on Next; false keeps the page.
    /// </summary>
    public delegate bool ExternalDialogCheckDelegate();

    public delegate void ProgressEventFunc(ProgressEvent progressEvent);

    /// <summary>
    /// A change of the host's progress page: the bar's style, or its values and texts, where the
    /// flags tell which parts stay as they are.
    /// </summary>
    public class ProgressEvent
    {
        [System.Flags]
        public enum ProgressEventFlags
        {
            None = 0,
            DisableResetElapsedTime = 1,
            DisableItemInfo = 2,
            DisablePercentValue = 4,
            ChangeStyle = 8
        }

        public ProgressEvent(ProgressBarStyle style)
        {
            Style = style;
            Flags = ProgressEventFlags.ChangeStyle;
        }

        public ProgressEvent(int percentValue, int itemIndex, int itemCount, string itemName, string itemInfo, int elapsedSeconds, string text, ProgressEventFlags flags)
        {
            PercentValue = percentValue;
            ItemIndex = itemIndex;
            ItemCount = itemCount;
            ItemName = itemName;
            ItemInfo = itemInfo;
            ElapsedSeconds = elapsedSeconds;
            Text = text;
            Flags = flags;
        }

        public ProgressBarStyle Style { get; private set; }
        public int PercentValue { get; private set; }
        public int ItemIndex { get; private set; }
        public int ItemCount { get; private set; }
        public string ItemName { get; private set; }
        public string ItemInfo { get; private set; }
        public int ElapsedSeconds { get; private set; }
        public string Text { get; private set; }
        public ProgressEventFlags Flags { get; private set; }
    }

    /// <summary>
    /// One line of the summary page: a title and its values.
    /// </summary>
    public class SummaryInfoItem
    {
        public SummaryInfoItem(string title, string[] values)
        {
            Title = title;
            Values = values;
        }

        public string Title { get; private set; }
        public string[] Values { get; private set; }
    }

    public class WizardPagePallete
    {
        public Color HeaderBackground { get; set; }
        public Color HeaderForeground { get; set; }
    }

    /// <summary>
    /// Indexes of the suite's products: the extensions service, its web console and the collector.
    /// </summary>
    public static class ProductId
    {
        public const int Em = 0;
        public const int Web = 1;
        public const int Wc = 2;
    }

    /// <summary>
    /// A node of a feature tree.
    /// </summary>
    public class FeatureInfo
    {
        public enum enFeatureState
        {
            FS_ABSENT,
            FS_LOCAL
        }

        public string FeatureID;
        public string FeatureTitle;
        public string FeatureDescription;
        public enFeatureState FeatureState;
        public bool AllowChange;
        public bool IsExtension;
        public int ProductIndex;
    }
}
