using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cyleno.Virt.WPF.UIControlLib
{
    /// <summary>
    /// The Hyper-V task manager: a grid of hosts (memory, processor, cores, logical processors)
    /// under the name of their cluster. Rows are keyed by HVTMProperties names and may be handed in
    /// from any thread; they are shown on the control's dispatcher.
    /// </summary>
    public class TaskManager : UserControl
    {
        private readonly TextBlock _title = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(4) };
        private readonly TextBlock _error = new TextBlock { Foreground = Brushes.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
        private readonly ListView _hosts = new ListView();
        private List<Dictionary<string, object>> _rows;
        private DispatcherOperation _pending;

        public TaskManager()
        {
            var view = new GridView();
            AddColumn(view, HVTMProperties.Host, "Host", null);
            AddColumn(view, HVTMProperties.Memory, "Memory (GB)", "{0:F1}");
            AddColumn(view, HVTMProperties.Processor, "Processor", null);
            AddColumn(view, HVTMProperties.Core, "Cores per CPU", null);
            AddColumn(view, HVTMProperties.Logical, "Logical processors", null);
            _hosts.View = view;
            var panel = new StackPanel();
            panel.Children.Add(_title);
            panel.Children.Add(_error);
            panel.Children.Add(_hosts);
            Content = panel;
        }

        private static void AddColumn(GridView view, HVTMProperties property, string header, string format)
        {
            view.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding("[" + property + "]") { StringFormat = format } });
        }

        /// <summary>The rows shown: cluster rows (ClusterName) title the grid, host rows (Host) fill it.</summary>
        public List<Dictionary<string, object>> Host
        {
            get { return _rows; }
            set
            {
                _rows = value;
                _pending = Dispatcher.BeginInvoke(new Action(() => Show(value)));
            }
        }

        private void Show(List<Dictionary<string, object>> rows)
        {
            var cluster = HVTMProperties.ClusterName.ToString();
            var host = HVTMProperties.Host.ToString();
            _title.Text = string.Join(", ", rows.Where(r => r.ContainsKey(cluster)).Select(r => r[cluster]));
            _error.Text = "";
            _hosts.ItemsSource = rows.Where(r => r.ContainsKey(host)).ToList();
        }

        public void Error(Exception ex)
        {
            Dispatcher.BeginInvoke(new Action(() => _error.Text = ex.Message));
        }

        /// <summary>Rows handed in and not shown yet are dropped.</summary>
        public void StopGathering()
        {
            _pending?.Abort();
        }
    }
}
