// Stand-in for Extended.Wpf.Toolkit's TimePicker, which is not served here: a control holding a time of day.
using System;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class TimePicker : Control
    {
        public DateTime? Value { get; set; }
    }
}
