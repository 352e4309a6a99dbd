/*
 * Joins one or more messages into newline-separated text and shows it in a modal box owned by the
 * main window, optionally copying the text to the clipboard first. The box is shown through the
 * main window's dispatcher, so it runs on the UI thread even when ShowModal is called from another
 * thread, and the pressed button is returned.
 */
using Rice;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Cooker
{
    public class MessageManager
    {
        readonly List<String> Messages = new List<String>();
        readonly MessageBoxButton Buttons = MessageBoxButton.OK;

        public MessageManager(string message, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            Messages.Add(message);
            Buttons = buttons;
        }

        public MessageManager(List<String> messages, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            // The caller's list is kept by reference, not copied, so later changes to it appear in
            // ShowModal.
            Messages = messages;
            Buttons = buttons;
        }

        public MessageBoxResult ShowModal(bool clip, MessageBoxImage Image = MessageBoxImage.None, string caption = "")
        {
            string mess = "";
            foreach (string x in Messages)
            {
                // A separator is added only once text exists. So ["a","b"] gives "a", newline, "b"
                // with no leading newline, while an empty first message also means no newline
                // before the second.
                if (string.IsNullOrEmpty(mess) == false)
                {
                    mess += Environment.NewLine;
                }
                mess += x;
            }
            if (clip)
            {
                Utility.SetClipboardText(mess, null);
            }
            MessageBoxResult be = App.MainWindow.Dispatcher.Invoke(() =>
            {
                return MessageBox.Show(App.MainWindow, mess, caption, Buttons, Image);
            });
            return be;
        }
    }
}
