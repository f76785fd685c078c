#pragma warning disable 1591

namespace EmailJanitor.Desktop.Views {
    using EmailJanitor.Desktop.ViewModels;
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Shell;
    
    
    /// <summary>
    /// OrganizationView
    /// </summary>
    public class OrganizationView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border CurrentDayProtectionDigitalTimeField;
        
        #line 177 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox DailyCutoffHourTextBox;
        
        #line default
        #line hidden
        
        
        #line 192 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox DailyCutoffMinuteTextBox;
        
        #line default
        #line hidden
        
        
        #line 236 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border DailyScheduleDigitalTimeField;
        
        #line default
        #line hidden
        
        
        #line 251 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox DailyScheduleHourTextBox;
        
        #line default
        #line hidden
        
        
        #line 266 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox DailyScheduleMinuteTextBox;
        
        #line default
        #line hidden
        
        
        #line 4590 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid FirstRunOrganizationOverlay;
        
        #line default
        #line hidden
        
        
        #line 4712 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button FirstRunNotNowButton;
        
        #line default
        #line hidden
        
        
        #line 4734 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid SenderMemoryOverlay;
        
        #line default
        #line hidden
        
        
        #line 4820 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button JustThisMessageButton;
        
        #line default
        #line hidden
        
        
        #line 4883 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid CustomFolderDeleteOverlay;
        
        #line default
        #line hidden
        
        
        #line 5011 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button KeepCustomFolderButton;
        
        #line default
        #line hidden
        
        
        #line 5074 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid ConfirmationOverlay;
        
        #line default
        #line hidden
        
        
        #line 5145 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button KeepReviewingButton;
        
        #line default
        #line hidden
        
        
        #line 5231 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid CancelReviewOverlay;
        
        #line default
        #line hidden
        
        
        #line 5294 "..\..\..\..\Views\OrganizationView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button StayInReviewButton;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// OrganizationView
        /// </summary>
        public OrganizationView() {
            this.InitializeComponent();
        }
        
        private void OnFirstRunOrganizationVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (this.FirstRunOrganizationOverlay.Visibility != Visibility.Visible) {
                return;
            }

            FocusButton(this.FirstRunNotNowButton);
        }

        private void OnSenderMemoryVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (this.SenderMemoryOverlay.Visibility != Visibility.Visible) {
                return;
            }

            FocusButton(this.JustThisMessageButton);
        }

        private void OnCustomFolderDeleteVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (this.CustomFolderDeleteOverlay.Visibility != Visibility.Visible) {
                return;
            }

            FocusButton(this.KeepCustomFolderButton);
        }

        private void OnConfirmationVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (this.ConfirmationOverlay.Visibility != Visibility.Visible) {
                return;
            }

            FocusButton(this.KeepReviewingButton);
        }

        private void OnCancelReviewVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (this.CancelReviewOverlay.Visibility != Visibility.Visible) {
                return;
            }

            FocusButton(this.StayInReviewButton);
        }

        private void FocusButton(Button button) {
            this.Dispatcher.InvokeAsync(() => {
                button.Focus();
                Keyboard.Focus(button);
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
        
        private void OnDailyCutoffTimePartGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            if (sender is TextBox textBox) {
                textBox.SelectAll();
            }
        }
        
        private void OnDailyCutoffTimePartPreviewTextInput(object sender, TextCompositionEventArgs e) {
            if (sender is not TextBox textBox) {
                return;
            }

            e.Handled = !IsValidDailyCutoffTimePartEdit(textBox, e.Text);
        }
        
        private void OnDailyCutoffTimePartPasting(object sender, DataObjectPastingEventArgs e) {
            if (sender is not TextBox textBox || !e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true)) {
                e.CancelCommand();
                return;
            }

            string pastedText = e.SourceDataObject.GetData(DataFormats.UnicodeText, true) as string ?? string.Empty;
            if (!IsValidDailyCutoffTimePartEdit(textBox, pastedText)) {
                e.CancelCommand();
            }
        }
        
        private void OnDailyCutoffHourTextChanged(object sender, TextChangedEventArgs e) {
            if (sender is not TextBox textBox ||
                !textBox.IsKeyboardFocusWithin ||
                !ShouldAdvanceFromDailyCutoffHour(textBox.Text)) {
                return;
            }

            this.Dispatcher.InvokeAsync(
                () => {
                    this.DailyCutoffMinuteTextBox.Focus();
                    Keyboard.Focus(this.DailyCutoffMinuteTextBox);
                    this.DailyCutoffMinuteTextBox.SelectAll();
                },
                System.Windows.Threading.DispatcherPriority.Input);
        }
        
        private static bool IsValidDailyCutoffTimePartEdit(TextBox textBox, string incomingText) {
            if (incomingText.Any(static character => !char.IsAsciiDigit(character))) {
                return false;
            }

            string currentText = textBox.Text ?? string.Empty;
            int start = Math.Clamp(textBox.SelectionStart, 0, currentText.Length);
            int length = Math.Clamp(textBox.SelectionLength, 0, currentText.Length - start);
            string editedText = currentText.Remove(start, length).Insert(start, incomingText);
            if (editedText.Length == 0) {
                return true;
            }

            if (editedText.Length > 2 ||
                !editedText.All(static character => char.IsAsciiDigit(character)) ||
                !int.TryParse(editedText, out int editedValue)) {
                return false;
            }

            bool isHourPart = string.Equals(textBox.Tag as string, "CutoffHour", StringComparison.Ordinal);
            if (isHourPart) {
                return editedText.Length == 1
                    ? editedValue is >= 1 and <= 9
                    : editedValue is >= 10 and <= 12;
            }

            return editedText.Length == 1
                ? editedValue <= 5
                : editedValue is >= 0 and <= 59;
        }
        
        private static bool ShouldAdvanceFromDailyCutoffHour(string hourText) {
            if (string.IsNullOrEmpty(hourText) || !int.TryParse(hourText, out int hourValue)) {
                return false;
            }

            return hourText.Length == 2 || (hourText.Length == 1 && hourValue >= 2);
        }
        
        private void OnDailyScheduleTimePartGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            if (sender is TextBox textBox) {
                textBox.SelectAll();
            }
        }
        
        private void OnDailyScheduleTimePartPreviewTextInput(object sender, TextCompositionEventArgs e) {
            if (sender is not TextBox textBox) {
                return;
            }

            e.Handled = !IsValidDailyScheduleTimePartEdit(textBox, e.Text);
        }
        
        private void OnDailyScheduleTimePartPasting(object sender, DataObjectPastingEventArgs e) {
            if (sender is not TextBox textBox || !e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true)) {
                e.CancelCommand();
                return;
            }

            string pastedText = e.SourceDataObject.GetData(DataFormats.UnicodeText, true) as string ?? string.Empty;
            if (!IsValidDailyScheduleTimePartEdit(textBox, pastedText)) {
                e.CancelCommand();
            }
        }
        
        private void OnDailyCutoffMeridiemClick(object sender, RoutedEventArgs e) {
            if (DataContext is not OrganizationViewModel viewModel) {
                return;
            }

            viewModel.DailyCutoffMeridiem = CurrentDayCutoffTimeInput.ToggleMeridiem(viewModel.DailyCutoffMeridiem);
        }
        
        private void OnDailyScheduleMeridiemClick(object sender, RoutedEventArgs e) {
            if (DataContext is not OrganizationViewModel viewModel) {
                return;
            }

            viewModel.DailyScheduleMeridiem = DailyScheduleTimeInput.ToggleMeridiem(viewModel.DailyScheduleMeridiem);
        }
        
        private void OnDailyScheduleHourTextChanged(object sender, TextChangedEventArgs e) {
            if (sender is not TextBox textBox ||
                !textBox.IsKeyboardFocusWithin ||
                !ShouldAdvanceFromDailyScheduleHour(textBox.Text)) {
                return;
            }

            this.Dispatcher.InvokeAsync(
                () => {
                    this.DailyScheduleMinuteTextBox.Focus();
                    Keyboard.Focus(this.DailyScheduleMinuteTextBox);
                    this.DailyScheduleMinuteTextBox.SelectAll();
                },
                System.Windows.Threading.DispatcherPriority.Input);
        }
        
        private static bool IsValidDailyScheduleTimePartEdit(TextBox textBox, string incomingText) {
            if (incomingText.Any(static character => !char.IsAsciiDigit(character))) {
                return false;
            }

            string currentText = textBox.Text ?? string.Empty;
            int start = Math.Clamp(textBox.SelectionStart, 0, currentText.Length);
            int length = Math.Clamp(textBox.SelectionLength, 0, currentText.Length - start);
            string editedText = currentText.Remove(start, length).Insert(start, incomingText);
            if (editedText.Length == 0) {
                return true;
            }

            if (editedText.Length > 2 ||
                !editedText.All(static character => char.IsAsciiDigit(character)) ||
                !int.TryParse(editedText, out int editedValue)) {
                return false;
            }

            bool isHourPart = string.Equals(textBox.Tag as string, "Hour", StringComparison.Ordinal);
            return isHourPart
                ? editedText.Length == 1
                    ? editedValue <= 9
                    : editedValue is >= 1 and <= 12
                : editedValue is >= 0 and <= 59;
        }
        
        private static bool ShouldAdvanceFromDailyScheduleHour(string hourText) {
            if (string.IsNullOrEmpty(hourText) || !int.TryParse(hourText, out int hourValue)) {
                return false;
            }

            return hourText.Length == 2 || (hourText.Length == 1 && hourValue >= 2);
        }
        
        private void OnPreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Escape || DataContext is not OrganizationViewModel viewModel) {
                return;
            }

            if (viewModel.IsFirstRunNoticeOpen && viewModel.DismissFirstRunOrganizationCommand.CanExecute(null)) {
                viewModel.DismissFirstRunOrganizationCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (viewModel.IsSenderMemoryPromptOpen && viewModel.CancelSenderMemoryPromptCommand.CanExecute(null)) {
                viewModel.CancelSenderMemoryPromptCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (viewModel.IsCancelReviewConfirmationOpen && viewModel.KeepReviewCommand.CanExecute(null)) {
                viewModel.KeepReviewCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (viewModel.IsCustomFolderDeleteConfirmationOpen && viewModel.CancelRemoveCustomFolderCommand.CanExecute(null)) {
                viewModel.CancelRemoveCustomFolderCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (viewModel.IsConfirmationOpen && viewModel.CancelConfirmationCommand.CanExecute(null)) {
                viewModel.CancelConfirmationCommand.Execute(null);
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/E-Mail Janitor;V1.0.1.0;component/views/organizationview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\Views\OrganizationView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.OnPreviewKeyDown);
            return;
            case 2:
            this.CurrentDayProtectionDigitalTimeField = ((System.Windows.Controls.Border)(target));
            return;
            case 3:
            this.DailyCutoffHourTextBox = ((System.Windows.Controls.TextBox)(target));
            
            #line 177 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyCutoffHourTextBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.OnDailyCutoffTimePartGotKeyboardFocus);
            
            #line default
            #line hidden
            
            #line 177 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyCutoffHourTextBox.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.OnDailyCutoffTimePartPreviewTextInput);
            
            #line default
            #line hidden
            
            #line 177 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyCutoffHourTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OnDailyCutoffHourTextChanged);
            
            #line default
            #line hidden
            
            #line 177 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyCutoffHourTextBox.AddHandler(System.Windows.DataObject.PastingEvent, new System.Windows.DataObjectPastingEventHandler(this.OnDailyCutoffTimePartPasting));
            
            #line default
            #line hidden
            return;
            case 4:
            this.DailyCutoffMinuteTextBox = ((System.Windows.Controls.TextBox)(target));
            
            #line 192 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyCutoffMinuteTextBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.OnDailyCutoffTimePartGotKeyboardFocus);
            
            #line default
            #line hidden
            
            #line 192 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyCutoffMinuteTextBox.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.OnDailyCutoffTimePartPreviewTextInput);
            
            #line default
            #line hidden
            
            #line 192 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyCutoffMinuteTextBox.AddHandler(System.Windows.DataObject.PastingEvent, new System.Windows.DataObjectPastingEventHandler(this.OnDailyCutoffTimePartPasting));
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 218 "..\..\..\..\Views\OrganizationView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnDailyCutoffMeridiemClick);
            
            #line default
            #line hidden
            return;
            case 6:
            this.DailyScheduleDigitalTimeField = ((System.Windows.Controls.Border)(target));
            return;
            case 7:
            this.DailyScheduleHourTextBox = ((System.Windows.Controls.TextBox)(target));
            
            #line 251 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyScheduleHourTextBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.OnDailyScheduleTimePartGotKeyboardFocus);
            
            #line default
            #line hidden
            
            #line 251 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyScheduleHourTextBox.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.OnDailyScheduleTimePartPreviewTextInput);
            
            #line default
            #line hidden
            
            #line 251 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyScheduleHourTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OnDailyScheduleHourTextChanged);
            
            #line default
            #line hidden
            
            #line 251 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyScheduleHourTextBox.AddHandler(System.Windows.DataObject.PastingEvent, new System.Windows.DataObjectPastingEventHandler(this.OnDailyScheduleTimePartPasting));
            
            #line default
            #line hidden
            return;
            case 8:
            this.DailyScheduleMinuteTextBox = ((System.Windows.Controls.TextBox)(target));
            
            #line 266 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyScheduleMinuteTextBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.OnDailyScheduleTimePartGotKeyboardFocus);
            
            #line default
            #line hidden
            
            #line 266 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyScheduleMinuteTextBox.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.OnDailyScheduleTimePartPreviewTextInput);
            
            #line default
            #line hidden
            
            #line 266 "..\..\..\..\Views\OrganizationView.xaml"
            this.DailyScheduleMinuteTextBox.AddHandler(System.Windows.DataObject.PastingEvent, new System.Windows.DataObjectPastingEventHandler(this.OnDailyScheduleTimePartPasting));
            
            #line default
            #line hidden
            return;
            case 9:
            
            #line 292 "..\..\..\..\Views\OrganizationView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnDailyScheduleMeridiemClick);
            
            #line default
            #line hidden
            return;
            case 10:
            this.FirstRunOrganizationOverlay = ((System.Windows.Controls.Grid)(target));
            
            #line 4590 "..\..\..\..\Views\OrganizationView.xaml"
            this.FirstRunOrganizationOverlay.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.OnFirstRunOrganizationVisibilityChanged);
            
            #line default
            #line hidden
            return;
            case 11:
            this.FirstRunNotNowButton = ((System.Windows.Controls.Button)(target));
            return;
            case 12:
            this.SenderMemoryOverlay = ((System.Windows.Controls.Grid)(target));
            
            #line 4734 "..\..\..\..\Views\OrganizationView.xaml"
            this.SenderMemoryOverlay.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.OnSenderMemoryVisibilityChanged);
            
            #line default
            #line hidden
            return;
            case 13:
            this.JustThisMessageButton = ((System.Windows.Controls.Button)(target));
            return;
            case 14:
            this.CustomFolderDeleteOverlay = ((System.Windows.Controls.Grid)(target));
            
            #line 4883 "..\..\..\..\Views\OrganizationView.xaml"
            this.CustomFolderDeleteOverlay.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.OnCustomFolderDeleteVisibilityChanged);
            
            #line default
            #line hidden
            return;
            case 15:
            this.KeepCustomFolderButton = ((System.Windows.Controls.Button)(target));
            return;
            case 16:
            this.ConfirmationOverlay = ((System.Windows.Controls.Grid)(target));
            
            #line 5074 "..\..\..\..\Views\OrganizationView.xaml"
            this.ConfirmationOverlay.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.OnConfirmationVisibilityChanged);
            
            #line default
            #line hidden
            return;
            case 17:
            this.KeepReviewingButton = ((System.Windows.Controls.Button)(target));
            return;
            case 18:
            this.CancelReviewOverlay = ((System.Windows.Controls.Grid)(target));
            
            #line 5231 "..\..\..\..\Views\OrganizationView.xaml"
            this.CancelReviewOverlay.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.OnCancelReviewVisibilityChanged);
            
            #line default
            #line hidden
            return;
            case 19:
            this.StayInReviewButton = ((System.Windows.Controls.Button)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
