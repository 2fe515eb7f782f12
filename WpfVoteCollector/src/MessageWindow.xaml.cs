/*
 * Shows a given message in a window titled with the application title, closed by its OK button.
 */
using System.Windows;

namespace WpfVoteCollector
{
  public partial class MessageWindow : Window
  {
    public MessageWindow(string message)
    {
      InitializeComponent();
      Title = ApplicationAttributes.Title;
      labelMessage.Content = message;
    }

    private void buttonOK_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
