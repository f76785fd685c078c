/*
 * Supplies keyboard behaviour for the organization page that the markup does not express. When one
 * of five overlays becomes visible, it queues focus onto that overlay's button for declining or
 * backing out. Escape closes one open prompt through the view model's own commands. Two parallel
 * groups of handlers filter typing and pasting into the cutoff and Daily review time boxes, select
 * a box's text on focus, and jump from hour to minute once the hour can take no more digits. The
 * AM/PM buttons flip the view-model meridiem strings through the shared time-input helpers.
 */
namespace EmailJanitor.Desktop.Views {
    using EmailJanitor.Desktop.ViewModels;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    
    
    public partial class OrganizationView : UserControl {
        public OrganizationView() {
            this.InitializeComponent();
        }
        
        private void OnFirstRunOrganizationVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // The event fires on both show and hide, and only the change to Visible moves focus.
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

        /// <summary>
        /// Focus is queued at Input priority rather than set at once, so it is applied after the
        /// pending visibility change has been processed. Focus sets logical focus and
        /// Keyboard.Focus moves keyboard focus.
        /// </summary>
        private void FocusButton(Button button) {
            this.Dispatcher.InvokeAsync(() => {
                button.Focus();
                Keyboard.Focus(button);
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
        
        /// <summary>
        /// Selecting everything on focus lets the next typed digits replace the whole part instead
        /// of appending to it.
        /// </summary>
        private void OnDailyCutoffTimePartGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            if (sender is TextBox textBox) {
                textBox.SelectAll();
            }
        }
        
        private void OnDailyCutoffTimePartPreviewTextInput(object sender, TextCompositionEventArgs e) {
            if (sender is not TextBox textBox) {
                return;
            }

            // Marking the event handled drops the keystroke, so invalid text never reaches the
            // box.
            e.Handled = !IsValidDailyCutoffTimePartEdit(textBox, e.Text);
        }
        
        private void OnDailyCutoffTimePartPasting(object sender, DataObjectPastingEventArgs e) {
            // A paste with no Unicode text is cancelled outright. Text pastes go through the same
            // edit check as typing.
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
            // IsKeyboardFocusWithin limits the jump to user typing, so text set by binding while
            // the box is unfocused does not move focus.
            if (sender is not TextBox textBox ||
                !textBox.IsKeyboardFocusWithin ||
                !ShouldAdvanceFromDailyCutoffHour(textBox.Text)) {
                return;
            }

            // The jump is deferred so the focus change happens after this TextChanged event has
            // finished.
            this.Dispatcher.InvokeAsync(
                () => {
                    this.DailyCutoffMinuteTextBox.Focus();
                    Keyboard.Focus(this.DailyCutoffMinuteTextBox);
                    this.DailyCutoffMinuteTextBox.SelectAll();
                },
                System.Windows.Threading.DispatcherPriority.Input);
        }
        
        /// <summary>
        /// Checks the whole field as it would look after the edit, not just the typed character:
        /// the incoming text replaces the current selection. Example: with "1" in the hour box and
        /// the caret at the end, typing "3" gives "13", which is refused because it is above 12.
        /// </summary>
        private static bool IsValidDailyCutoffTimePartEdit(TextBox textBox, string incomingText) {
            if (incomingText.Any(static character => !char.IsAsciiDigit(character))) {
                return false;
            }

            string currentText = textBox.Text ?? string.Empty;
            // Clamping keeps the selection inside the current text, so Remove and Insert stay in
            // range.
            int start = Math.Clamp(textBox.SelectionStart, 0, currentText.Length);
            int length = Math.Clamp(textBox.SelectionLength, 0, currentText.Length - start);
            string editedText = currentText.Remove(start, length).Insert(start, incomingText);
            // An empty result, such as an empty paste over the whole selection, is allowed so the
            // user can clear the field.
            if (editedText.Length == 0) {
                return true;
            }

            if (editedText.Length > 2 ||
                !editedText.All(static character => char.IsAsciiDigit(character)) ||
                !int.TryParse(editedText, out int editedValue)) {
                return false;
            }

            // The hour box is recognised by the Tag "CutoffHour". Any other tag is checked as a
            // minute.
            bool isHourPart = string.Equals(textBox.Tag as string, "CutoffHour", StringComparison.Ordinal);
            if (isHourPart) {
                // A single hour digit must be 1-9 and two digits must be 10-12, so "0" and "00"
                // through "09" are refused.
                return editedText.Length == 1
                    ? editedValue is >= 1 and <= 9
                    : editedValue is >= 10 and <= 12;
            }

            // A single minute digit must be 0-5 so that a second digit can still make 00-59. For
            // example, "6" is refused because no "6x" minute exists.
            return editedText.Length == 1
                ? editedValue <= 5
                : editedValue is >= 0 and <= 59;
        }
        
        private static bool ShouldAdvanceFromDailyCutoffHour(string hourText) {
            if (string.IsNullOrEmpty(hourText) || !int.TryParse(hourText, out int hourValue)) {
                return false;
            }

            // Advances once the hour can take no further digit: any two digits, or a single 2-9,
            // since no valid two-digit hour starts with those. A lone "1" waits because 10, 11 or
            // 12 may follow.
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
        
        /// <summary>
        /// A null or unrecognised meridiem on the view model becomes AM. Only AM becomes PM.
        /// </summary>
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

            // The hour box here is recognised by the Tag "Hour". Unlike the cutoff rules, a lone
            // hour digit may be 0, so "05" can be typed, while two digits must come to 1-12, so
            // "00" is refused. Minutes are only bounded to 0-59, so a lone "7" is accepted here
            // but refused in the cutoff box.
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

            // Same rule as the cutoff hour: a lone "0" or "1" waits for a second digit.
            return hourText.Length == 2 || (hourText.Length == 1 && hourValue >= 2);
        }
        
        /// <summary>
        /// Each Escape press closes at most one prompt, checked in this fixed order: first-run
        /// notice, sender-memory prompt, cancel-review confirmation, custom-folder delete, then the
        /// move confirmation. Only a prompt that is open and whose command can execute consumes the
        /// key. Otherwise Escape passes on unhandled.
        /// </summary>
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
    }
}
