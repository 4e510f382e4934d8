/*
 * Three-column row of left, center and right strings, each starting empty and set through
 * SetNotify.
 */
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public class DataFrameItem : NotifyPropertyChanged {
    private string _Left = "";

    public string Left {
        get => _Left;
        set => SetNotify(value, ref _Left);
    }

    private string _Center = "";

    public string Center {
        get => _Center;
        set => SetNotify(value, ref _Center);
    }

    private string _Right = "";

    public string Right {
        get => _Right;
        set => SetNotify(value, ref _Right);
    }
}
