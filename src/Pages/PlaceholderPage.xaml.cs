/*
 * Generic page with an icon, title and message. Configure returns the page so it can be chained
 * after construction.
 */
using System.Windows.Controls;

namespace JalmeRo.Views.Pages;

public partial class PlaceholderPage : UserControl
{
    public PlaceholderPage()
    {
        InitializeComponent();
    }

    public PlaceholderPage Configure(string icon, string title, string message)
    {
        IconTxt.Text = icon;
        TitleTxt.Text = title;
        MsgTxt.Text = message;
        return this;
    }
}
