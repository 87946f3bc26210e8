/*
 * Text box paired with a hex check box. While the box is checked, key presses and every text
 * change are screened through SegmentPatternFill.ValidatePattern, and rejected input is blocked or
 * clears the text after an error message box. tbText_PreviewKeyDown stops single keys, and the
 * TextChanged handler catches what arrives by paste. IsValidHexText is a separate check for
 * callers that also demands an even number of characters.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUILib.Controls
{
    public partial class TextBoxWithHex : UserControl
    {
        /// <summary>
        /// Last key seen in hex mode, used only to tell a Ctrl+V paste from a plain V. It starts as
        /// Space so that a first V is screened.
        /// </summary>
        private Key __PreviousKey;

        public TextBoxWithHex()
        {
            InitializeComponent();

            __PreviousKey = Key.Space;

            tbText.PreviewKeyDown += new KeyEventHandler(tbText_PreviewKeyDown);

            tbText.TextChanged += new TextChangedEventHandler(tbText_TextChanged);
            cbHex.Checked += new RoutedEventHandler(cbHex_Checked);
            cbHex.Unchecked += new RoutedEventHandler(cbHex_Unchecked);
        }

        public string Text
        {
            get { return tbText.Text; }
            set { tbText.Text = value; }
        }

        public bool IsHex
        {
            // An indeterminate (null) check state counts as not hex.
            get { return cbHex.IsChecked.GetValueOrDefault() && cbHex.IsChecked.HasValue; }
        }

        private bool IsStringValid(string text)
        {
            bool ok = true;

            // Empty text passes without a message.
            if (0 == text.Length)
                return true;

            if (!SegmentPatternFill.ValidatePattern(text))
            {
                String s_msg = (String)TryFindResource("MB_SymbolsAllowedInHex");
                String s_wrongInput = (String)TryFindResource("MB_WrongInput_Caption");
                MessageBox.Show(s_msg, s_wrongInput, MessageBoxButton.OK, MessageBoxImage.Error);

                ok = false;
            }

            return ok;
        }

        private void PerformHexCheck(RoutedEventArgs e)
        {
            if (cbHex.IsChecked.GetValueOrDefault() && cbHex.IsChecked.HasValue && !IsStringValid(tbText.Text))
            {
                e.Handled = true;
                // Clearing the text raises TextChanged again; that pass sees an empty string and
                // succeeds, so it stops after one round.
                tbText.Text = "";
            }
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            // Focus given to the user control is handed on to the inner text box so that typing
            // lands there.
            tbText.Focus();
            Keyboard.Focus(tbText);
        }

        public bool IsValidHexText()
        {
            bool ok = true;

            if (!IsStringValid(tbText.Text))
                return false;

            // Odd lengths are rejected: "ABC" (3 characters) fails and "ABCD" passes. Unlike the
            // handlers, this check runs whether or not the hex box is checked.
            if (tbText.Text.Length % 2 == 1)
            {
                String s_msg = (String)TryFindResource("MB_EvenAmountOfNumbers");
                String s_wrongInput = (String)TryFindResource("MB_WrongInput_Caption");
                MessageBox.Show(s_msg, s_wrongInput, MessageBoxButton.OK, MessageBoxImage.Error);

                ok = false;
            }
            return ok;
        }

        private void tbText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (cbHex.IsChecked.GetValueOrDefault() && cbHex.IsChecked.HasValue)
            {
                // Very special case to catch CTRL+V
                if (e.Key == Key.V)
                    if (__PreviousKey == Key.LeftCtrl || __PreviousKey == Key.RightCtrl)
                    {
                        __PreviousKey = e.Key;
                        return;
                    }

                __PreviousKey = e.Key;

                String s_key = e.Key.ToString();

                // Control keys are let through unchecked: their names, such as Back or Left, are
                // longer than two characters, but for Up.
                if (s_key.Length > 2 || e.Key == Key.Up)
                    return;

                // Top-row digit keys are named D0 to D9, so D7 becomes 7 before validation; a lone
                // D stays as it is.
                if (s_key.StartsWith("D") && s_key.Length == 2)
                    s_key = s_key.Substring(1);

                // Each rejected key also shows the error message box.
                if (!IsStringValid(s_key))
                {
                    e.Handled = true;

                    Keyboard.Focus(tbText);
                }
            }
        }

        private void cbHex_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the box screens text that is already typed and clears it if it fails.
            PerformHexCheck(e);
            Keyboard.Focus(tbText);
        }

        private void cbHex_Unchecked(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(tbText);
        }

        private void tbText_TextChanged(object sender, TextChangedEventArgs e)
        {
            PerformHexCheck(e);
        }
    }
}
