/*
 * The 4-digit pairing code box of both discovery pages. On the new PC the user types the old PC's
 * code: every edit the user makes raises inputFinish with the digits typed so far, so the page can
 * start pairing at four digits and record why the user left with fewer. On the old PC the box only
 * shows the generated code (IsReadOnly). Text set from code (showPinCode, clearInput) raises nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// ucPinCode.xaml 的交互逻辑
    /// </summary>
    public partial class ucPinCode : UserControl
    {
        private readonly TextBox[] digits;

        /// <summary>True while the text is set from code, so no inputFinish is raised.</summary>
        private bool settingText;

        /// <summary>Raised after each edit by the user with the code typed so far.</summary>
        public event Action<string> inputFinish;

        /// <summary>The old PC shows its code and takes no input.</summary>
        public bool IsReadOnly
        {
            get { return digits[0].IsReadOnly; }
            set
            {
                foreach (TextBox box in digits)
                {
                    box.IsReadOnly = value;
                    box.Focusable = !value;
                }
            }
        }

        public string Code
        {
            get { return string.Concat(digits.Select(d => d.Text)); }
        }

        public ucPinCode()
        {
            InitializeComponent();
            digits = new[] { Digit1, Digit2, Digit3, Digit4 };
        }

        public void showPinCode(string pin)
        {
            pin = pin ?? string.Empty;
            settingText = true;
            for (int i = 0; i < digits.Length; i++)
            {
                digits[i].Text = i < pin.Length ? pin[i].ToString() : string.Empty;
            }
            settingText = false;
        }

        public void clearInput()
        {
            showPinCode(string.Empty);
            SetHighlight(false);
        }

        /// <summary>Enables the box again and puts the caret in the first empty digit.</summary>
        public void EnablePinCodeInput()
        {
            IsEnabled = true;
            TextBox first = digits.FirstOrDefault(d => d.Text.Length == 0) ?? digits[digits.Length - 1];
            first.Focus();
        }

        /// <summary>Marks the digits as wrong (a PIN error) or back to normal.</summary>
        public void SetHighlight(bool highlight)
        {
            foreach (TextBox box in digits)
            {
                if (highlight)
                    box.BorderBrush = Brushes.Red;
                else
                    box.ClearValue(Control.BorderBrushProperty);
            }
        }

        /// <summary>The network dropped: the code is dimmed, and on the new PC input stops.</summary>
        public void ProcessLoseNetworkConnection(bool isNewPC)
        {
            DigitPanel.Opacity = 0.4;
            if (isNewPC)
                IsEnabled = false;
        }

        /// <summary>The network is back; the page then redraws its state, which sets IsEnabled.</summary>
        public void ProcessRecoveredNetwork(bool isNewPC)
        {
            DigitPanel.Opacity = 1.0;
            if (isNewPC)
                IsEnabled = true;
        }

        private void Digit_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = string.IsNullOrEmpty(e.Text) || !e.Text.All(char.IsDigit);
        }

        private void Digit_GotFocus(object sender, RoutedEventArgs e)
        {
            // Typing into a filled digit replaces it.
            ((TextBox)sender).SelectAll();
        }

        private void Digit_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox box = (TextBox)sender;
            int index = Array.IndexOf(digits, box);
            if (e.Key == Key.Back && box.Text.Length == 0 && index > 0)
            {
                // Backspace in an empty digit clears the one before it.
                digits[index - 1].Focus();
                digits[index - 1].Text = string.Empty;
                e.Handled = true;
            }
            else if (e.Key == Key.Left && index > 0)
            {
                digits[index - 1].Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Right && index < digits.Length - 1)
            {
                digits[index + 1].Focus();
                e.Handled = true;
            }
        }

        private void Digit_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (settingText || digits == null)
                return;

            TextBox box = (TextBox)sender;
            int index = Array.IndexOf(digits, box);
            if (box.Text.Length == 1 && index < digits.Length - 1)
            {
                digits[index + 1].Focus();
            }

            inputFinish?.Invoke(Code);
        }
    }
}
