/*
 * Attached behaviour that keeps a TextBox numeric; setting IsNumeric to true hooks typing, pasting
 * and focus loss on the box. Typed and pasted text is checked against the text it would produce,
 * which refuses non-digits and anything longer than MaxDigits. Deleting is not intercepted, so the
 * box can still become empty or out of range. The focus-loss handler repairs those cases by
 * parsing the text and clamping it into MinValue..MaxValue.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    /// <summary>
    /// TextBox を数字のみの入力に制限し、桁数と範囲（MinValue～MaxValue）に収める添付ビヘイビア。
    /// </summary>
    public static class NumericInputBehavior
    {
        public static readonly DependencyProperty IsNumericProperty = DependencyProperty.RegisterAttached(
            "IsNumeric", typeof(bool), typeof(NumericInputBehavior), new PropertyMetadata(false, OnIsNumericChanged));

        public static readonly DependencyProperty MinValueProperty = DependencyProperty.RegisterAttached(
            "MinValue", typeof(int), typeof(NumericInputBehavior), new PropertyMetadata(0));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.RegisterAttached(
            "MaxValue", typeof(int), typeof(NumericInputBehavior), new PropertyMetadata(int.MaxValue));

        /// <summary>最大桁数（0 は制限なし）。</summary>
        public static readonly DependencyProperty MaxDigitsProperty = DependencyProperty.RegisterAttached(
            "MaxDigits", typeof(int), typeof(NumericInputBehavior), new PropertyMetadata(0));

        public static bool GetIsNumeric(DependencyObject obj) => (bool)obj.GetValue(IsNumericProperty);
        public static void SetIsNumeric(DependencyObject obj, bool value) => obj.SetValue(IsNumericProperty, value);
        public static int GetMinValue(DependencyObject obj) => (int)obj.GetValue(MinValueProperty);
        public static void SetMinValue(DependencyObject obj, int value) => obj.SetValue(MinValueProperty, value);
        public static int GetMaxValue(DependencyObject obj) => (int)obj.GetValue(MaxValueProperty);
        public static void SetMaxValue(DependencyObject obj, int value) => obj.SetValue(MaxValueProperty, value);
        public static int GetMaxDigits(DependencyObject obj) => (int)obj.GetValue(MaxDigitsProperty);
        public static void SetMaxDigits(DependencyObject obj, int value) => obj.SetValue(MaxDigitsProperty, value);

        private static void OnIsNumericChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only TextBox targets are handled; on any other element the property is stored but
            // has no effect.
            if (!(d is TextBox textBox))
            {
                return;
            }
            // Handlers are always detached first, so setting IsNumeric to true again never
            // subscribes twice, and false leaves the box unhooked.
            textBox.PreviewTextInput -= OnPreviewTextInput;
            textBox.LostFocus -= OnLostFocus;
            DataObject.RemovePastingHandler(textBox, OnPasting);
            if ((bool)e.NewValue)
            {
                textBox.PreviewTextInput += OnPreviewTextInput;
                textBox.LostFocus += OnLostFocus;
                DataObject.AddPastingHandler(textBox, OnPasting);
            }
        }

        // 入力後の文字列が数字のみで、桁数制限内に収まる場合だけ受け付ける
        private static bool IsAcceptable(TextBox textBox, string input)
        {
            // Only ASCII 0-9 pass, so full-width digits or a minus sign are refused; null input,
            // as from a paste without text, is refused too.
            if (string.IsNullOrEmpty(input) || !input.All(c => c >= '0' && c <= '9'))
            {
                return false;
            }
            // Simulates the edit by replacing the selected range with the input. Example: Text
            // "123" with the "2" selected and input "9" gives "193". With MaxDigits 3 and no
            // selection, typing "4" after "123" gives four digits and is refused.
            string result = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, input);
            int maxDigits = GetMaxDigits(textBox);
            return maxDigits <= 0 || result.Length <= maxDigits;
        }

        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handled = true swallows the keystroke, so it never reaches the text.
            e.Handled = !IsAcceptable((TextBox)sender, e.Text);
        }

        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            string text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            if (!IsAcceptable((TextBox)sender, text))
            {
                // The whole paste is cancelled; a pasted "12a" is not trimmed to "12".
                e.CancelCommand();
            }
        }

        // フォーカス喪失時に範囲外・空の値を MinValue～MaxValue に収める
        private static void OnLostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;
            int min = GetMinValue(textBox);
            int max = GetMaxValue(textBox);
            long value;
            // Parsing as long lets values wider than int, such as "99999999999", still parse and
            // clamp to MaxValue instead of counting as unparseable.
            if (!long.TryParse(textBox.Text, out value))
            {
                // Empty or unparseable text falls back to MinValue.
                value = min;
            }
            value = value < min ? min : (value > max ? max : value);
            string text = value.ToString();
            // Text is reassigned only when it is not already in normal form: "42" stays as is,
            // while "007" becomes "7".
            if (textBox.Text != text)
            {
                textBox.Text = text;
            }
        }
    }
}
