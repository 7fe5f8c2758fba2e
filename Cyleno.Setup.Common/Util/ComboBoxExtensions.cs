using System;
using System.Windows.Forms;

namespace Cyleno.Setup.Common.Util
{
    public static class ComboBoxExtensions
    {
        /// <summary>
        /// The index of the item with this text (ignoring case), added when the box has none.
        /// </summary>
        public static int AddItemOrSelectExitsting(this ComboBox comboBox, string item)
        {
            for (int index = 0; index < comboBox.Items.Count; index++)
                if (string.Equals(comboBox.Items[index].ToString(), item, StringComparison.OrdinalIgnoreCase))
                    return index;
            return comboBox.Items.Add(item);
        }
    }
}
