/*
 * Content control with a caption that hides itself in response to two class-wide routed commands,
 * DetachCommand and CloseCommand. Both run through the virtual OnDetach and OnClose, which by
 * default collapse the panel. Closed reads and drives the same Visibility, so the commands and the
 * property stay in step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUILib
{
    public class ToolPanel : ContentControl
    {
        public static readonly DependencyProperty CaptionProperty =
            DependencyProperty.RegisterAttached(
                "Caption",
                typeof(string),
                typeof(ToolPanel),
                new PropertyMetadata());

        static ToolPanel()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ToolPanel), new FrameworkPropertyMetadata(typeof(ToolPanel)));

            // Runs inside the static constructor, so the commands exist before any read of
            // DetachCommand or CloseCommand returns them.
            InitializeCommands();
        }

        private static void InitializeCommands()
        {
            _detachCommand = new RoutedCommand("DetachCommand", typeof(ToolPanel));
            // A class binding makes every ToolPanel handle the command when it routes through the
            // panel, for example from a button in its template, with no per-instance binding.
            CommandManager.RegisterClassCommandBinding(typeof(ToolPanel), new CommandBinding(_detachCommand, OnDetachCommand));

            _closeCommand = new RoutedCommand("CloseCommand", typeof(ToolPanel));
            CommandManager.RegisterClassCommandBinding(typeof(ToolPanel), new CommandBinding(_closeCommand, OnCloseCommand));
        }

        private static void OnDetachCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // sender is the ToolPanel whose class binding caught the command; any other sender is
            // ignored.
            ToolPanel owner = sender as ToolPanel;
            if (owner != null)
            {
                owner.OnDetach();
            }
        }

        private static void OnCloseCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ToolPanel owner = sender as ToolPanel;
            if (owner != null)
            {
                owner.OnClose();
            }
        }

        protected virtual void OnDetach()
        {
            // By default detaching only collapses the panel, just as closing does; subclasses can
            // override either.
            this.Visibility = Visibility.Collapsed;
        }

        protected virtual void OnClose()
        {
            this.Visibility = Visibility.Collapsed;
        }

        public bool Closed
        {
            get
            {
                // Only Collapsed counts as closed, so a Hidden panel reads as open.
                return (this.Visibility == Visibility.Collapsed);
            }
            set
            {
                // Closing a panel that is already collapsed skips OnClose, so an override does not
                // run twice. Setting false makes the panel Visible from any state.
                if (value && this.Visibility != Visibility.Collapsed)
                {
                    OnClose();
                }
                if (!value)
                {
                    this.Visibility = Visibility.Visible;
                }
            }
        }

        public static void SetCaption(DependencyObject element, string value)
        {
            element.SetValue(CaptionProperty, value);
        }

        public static String GetCaption(DependencyObject element)
        {
            return (String)element.GetValue(CaptionProperty);
        }

        public string Caption
        {
            get { return GetCaption(this); }
            set { SetCaption(this, value); }
        }

        private static RoutedCommand _detachCommand;
        public static RoutedCommand DetachCommand
        {
            get { return _detachCommand; }
        }

        private static RoutedCommand _closeCommand;
        public static RoutedCommand CloseCommand
        {
            get { return _closeCommand; }
        }
    }
}
