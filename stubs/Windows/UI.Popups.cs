// Stand-in for the Windows Runtime message dialog (Windows.UI.Popups): prints the dialog and answers with the
// command whose label is in STUB_DIALOG_CHOICE (none when unset: dismissed).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(IUICommand command);

    public interface IUICommand
    {
        string Label { get; set; }
        UICommandInvokedHandler Invoked { get; set; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand(string label, UICommandInvokedHandler action)
        {
            Label = label;
            Invoked = action;
        }

        public string Label { get; set; }
        public UICommandInvokedHandler Invoked { get; set; }
    }

    public sealed class MessageDialog
    {
        private readonly string content, title;

        public MessageDialog(string content) : this(content, "") { }

        public MessageDialog(string content, string title)
        {
            this.content = content;
            this.title = title;
        }

        public IList<IUICommand> Commands { get; } = new List<IUICommand>();

        public IAsyncOperation<IUICommand> ShowAsync()
        {
            var choice = Environment.GetEnvironmentVariable("STUB_DIALOG_CHOICE");
            // A command is chosen only when its label equals STUB_DIALOG_CHOICE exactly. With no
            // commands added, this stub returns null at once. A Windows message dialog adds a
            // Close command in that case and waits for the user.
            var command = Commands.FirstOrDefault(c => c.Label == choice);
            Console.WriteLine($"dialog: {title} | {content} | {string.Join(", ", Commands.Select(c => c.Label))} -> {command?.Label ?? "dismissed"}");
            command?.Invoked?.Invoke(command);
            return Task.FromResult(command).AsAsyncOperation();
        }
    }
}
