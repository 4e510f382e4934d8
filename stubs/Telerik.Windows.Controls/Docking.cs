// Stand-in for Telerik UI for WPF docking (not served by NuGet): panes are tabs in plain containers; the layout is a small XML list of tagged panes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Xml.Linq;
using Telerik.Windows.Controls.Docking;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadDocking : ContentControl
    {
        public static readonly DependencyProperty SerializationTagProperty =
            DependencyProperty.RegisterAttached("SerializationTag", typeof(string), typeof(RadDocking));

        public static string GetSerializationTag(DependencyObject element)
        {
            return (string)element.GetValue(SerializationTagProperty);
        }

        public static void SetSerializationTag(DependencyObject element, string value)
        {
            element.SetValue(SerializationTagProperty, value);
        }

        public event EventHandler<StateChangeEventArgs> PreviewClose;
        public event EventHandler<StateChangeEventArgs> Close;

        public IEnumerable<RadPane> Panes
        {
            get { return Find<RadPane>(this).ToList(); }
        }

        public void SaveLayout(Stream destination)
        {
            new XElement("RadDocking",
                Find<RadPaneGroup>(this).Select(group => new XElement("RadPaneGroup",
                    group.Items.OfType<RadPane>()
                        .Where(pane => GetSerializationTag(pane) != null)
                        .Select(pane => new XElement("RadPane",
                            new XAttribute("SerializationTag", GetSerializationTag(pane)),
                            new XAttribute("Header", pane.Header?.ToString() ?? "")))))).Save(destination);
        }

        /// <summary>
        /// Unlike Telerik's RadDocking, which reuses existing panes whose SerializationTag matches
        /// the saved one, this stub removes every tagged pane and adds new RadPanes that carry only
        /// Header and tag, so their content is lost. Saved groups beyond the last existing group
        /// all go into that last group.
        /// </summary>
        public void LoadLayout(Stream source)
        {
            var groups = Find<RadPaneGroup>(this).ToList();
            foreach (var pane in Panes.Where(pane => GetSerializationTag(pane) != null))
            {
                (LogicalTreeHelper.GetParent(pane) as ItemsControl)?.Items.Remove(pane);
            }
            var saved = XElement.Load(source).Elements("RadPaneGroup").ToList();
            for (int i = 0; i < saved.Count && groups.Count > 0; i++)
            {
                foreach (var element in saved[i].Elements("RadPane"))
                {
                    var pane = new RadPane { Header = (string)element.Attribute("Header") };
                    SetSerializationTag(pane, (string)element.Attribute("SerializationTag"));
                    groups[Math.Min(i, groups.Count - 1)].Items.Add(pane);
                }
            }
        }

        internal bool RaisePreviewClose(RadPane pane)
        {
            var args = new StateChangeEventArgs(pane);
            PreviewClose?.Invoke(this, args);
            return args.Handled;
        }

        internal void RaiseClose(RadPane pane)
        {
            Close?.Invoke(this, new StateChangeEventArgs(pane));
        }

        private static IEnumerable<T> Find<T>(DependencyObject parent) where T : DependencyObject
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                if (child is T found)
                {
                    yield return found;
                }
                if (!(child is RadPane))
                {
                    foreach (var inner in Find<T>(child))
                    {
                        yield return inner;
                    }
                }
            }
        }
    }

    public class RadPane : TabItem
    {
        /// <summary>
        /// Closing here removes the pane from its group, whereas Telerik hides a closed pane
        /// (IsHidden) and keeps it in the docking.
        /// </summary>
        public void Close()
        {
            RadDocking docking = null;
            for (DependencyObject d = this; d != null && docking == null; d = LogicalTreeHelper.GetParent(d))
            {
                docking = d as RadDocking;
            }
            if (docking != null && docking.RaisePreviewClose(this))
            {
                return;
            }
            (LogicalTreeHelper.GetParent(this) as ItemsControl)?.Items.Remove(this);
            docking?.RaiseClose(this);
        }
    }

    public class RadPaneGroup : TabControl
    {
    }

    public class RadSplitContainer : UniformGrid
    {
        public RadSplitContainer()
        {
            Rows = 1;
        }
    }

    public class RadDocumentHost : ContentControl
    {
    }

    public class Separator : System.Windows.Controls.Separator
    {
    }
}

namespace Telerik.Windows.Controls.Docking
{
    public class StateChangeEventArgs : EventArgs
    {
        public StateChangeEventArgs(RadPane pane)
        {
            Panes = new[] { pane };
        }

        public IEnumerable<RadPane> Panes { get; }
        public bool Handled { get; set; }
    }
}
