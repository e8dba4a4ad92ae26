/*
 * A user control whose TextContent value is shown by its inner element named Button. The
 * dependency property's change callback copies each new value there, and the Loaded handler copies
 * the current value again. Both mouse handlers set the hand cursor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrivoTra.Controls
{
    public partial class DialogButton : UserControl
    {
        /// <summary>
        /// Registered under the name "Text" with an empty-string default; the callback runs only
        /// when the value actually changes.
        /// </summary>
        public static readonly DependencyProperty TextContentProperty = DependencyProperty.Register(
            "Text",
            typeof(string),
            typeof(DialogButton),
            new PropertyMetadata(string.Empty, (d, e) => ((DialogButton)d).Button.Text = (string)e.NewValue)
        );

        public string TextContent
        {
            get
            {
                return (string) GetValue(TextContentProperty);
            }
            set
            {
                SetValue(TextContentProperty, value);
            }
        }

        public DialogButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The text is copied on Loaded, and again whenever TextContent changes.
        /// </summary>
        private void DialogButton_Loaded(object sender, RoutedEventArgs e)
        {
            Button.Text = TextContent;
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Hand;
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Hand;
        }
    }
}
