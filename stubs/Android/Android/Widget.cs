// Part of the Android stand-in: Android.Widget — the view kinds TAC Mobile's layouts and code use.
using System;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        private string text = string.Empty;

        public TextView(Context context) : base(context)
        {
        }

        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

        public enum BufferType
        {
            Normal = 0,
            Spannable = 1,
        }

        public string Text
        {
            get
            {
                return this.text;
            }

            set
            {
                this.text = value ?? string.Empty;
                this.AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs());
            }
        }

        /// <summary>Styled text; the screen shows its characters.</summary>
        public Java.Lang.ICharSequence TextFormatted
        {
            set
            {
                this.Text = value?.ToString();
            }
        }

        public Typeface Typeface { get; set; }

        public ColorStateList TextColors { get; private set; } = new ColorStateList(unchecked((int)0xFF000000));

        internal override string ScreenText => this.text;

        public void SetText(Java.Lang.ICharSequence text, BufferType type)
        {
            this.Text = text?.ToString();
        }

        public void SetTextColor(Color color)
        {
            this.TextColors = new ColorStateList(color.ToArgb());
        }

        /// <summary>
        /// Keeps only the typeface and ignores style, unlike Android, which can derive a bold or
        /// italic face from it.
        /// </summary>
        public void SetTypeface(Typeface typeface, TypefaceStyle style)
        {
            this.Typeface = typeface;
        }

        /// <summary>
        /// Ignores both arguments in this stub, unlike Android, which changes the text size.
        /// </summary>
        public void SetTextSize(Android.Util.ComplexUnitType unit, float size)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height, float weight) : base(width, height)
            {
            }
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class TableLayout : LinearLayout
    {
        public TableLayout(Context context) : base(context)
        {
        }
    }

    public class TableRow : LinearLayout
    {
        public TableRow(Context context) : base(context)
        {
        }

        public new class LayoutParams : LinearLayout.LayoutParams
        {
            public LayoutParams(int width, int height, float weight) : base(width, height, weight)
            {
            }
        }
    }
}
