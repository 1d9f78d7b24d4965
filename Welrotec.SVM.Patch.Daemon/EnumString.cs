/*
 * Pairs an enum value with the text of its Description attribute, so that ToString, as a combo box
 * calls it, shows that text.
 */
using System.ComponentModel;

namespace Welrotec.SVM.Patch.Daemon {
    /// <summary>
    /// Helper structure to use enums with combo boxes.
    /// </summary>
    public struct EnumString<TEnum> {
        public TEnum Value;
        public string Text;

        public EnumString(TEnum value) {
            Value = value;
            Text = ToDescriptionString(value);
        }

        public override string ToString() {
            return Text;
        }

        static string ToDescriptionString(TEnum value) {
            // Needs a named member, since GetField finds nothing for undefined or combined values;
            // a member without Description yields empty text.
            var attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length == 0) return string.Empty;

            return attributes[0].Description;
        }
    }
}
