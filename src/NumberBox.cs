/*
 * A WPF TextBox for editing one number held between Minimum and Maximum. Enter, focus loss, the
 * arrow keys, the mouse wheel and the DoubleValue setter all go through SetValue. SetValue clamps
 * the value, may raise the bubbling ValueChange event, and then rewrites the text through
 * UpdateText. Text is read and written with the invariant culture. Text that does not parse is
 * shown in italics and is replaced by the stored value when it is committed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;

namespace Zalvovex
{
    public class NumberBox : TextBox
    {
		public static readonly RoutedEvent ValueChangeEvent = EventManager.RegisterRoutedEvent(
		    "ValueChange", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NumberBox));

		public event RoutedEventHandler ValueChange	{
			add { AddHandler(ValueChangeEvent, value); }
			remove { RemoveHandler(ValueChangeEvent, value); }
		}

		public double Minimum { get; set; }
		public double Maximum { get; set; }
		public double Default { get; set; }
		public bool IsDouble { get; set; }


		/// <summary>
		/// Holds the value after clamping. The DoubleValue setter passes false to SetValue, so it
		/// updates the text without raising ValueChange.
		/// </summary>
		private double _DoubleValue;
		public double DoubleValue{
			get{return _DoubleValue;}
			set{SetValue(value , false);}
		}

        public string MaxLengthString { get; set; }
        public string KeyName { get; set; }

		public double SmallChange { get; set; }
		public double LargeChange { get; set; }
		public bool BoldView { get; set; }
		public bool HideZero { get; set; }
		public bool ForceTextBlockBold { get; set; }


		public NumberBox(){
			Minimum=-100;
			Maximum=100;

			SmallChange=1;
			LargeChange=5;

			MaxLengthString="-100";

			BoldView=true;

			HorizontalAlignment=HorizontalAlignment.Left;
			VerticalAlignment=VerticalAlignment.Center;

			ForceCursor=true;
			Cursor=Cursors.Arrow;

			Text="0";

			Background=Brushes.Transparent;
			BorderThickness=Macro.Thickness0;

			// Moving keyboard focus away fires LostKeyboardFocus, which commits whatever text has
			// been typed.
			MouseLeave+=(s,e)=>{if(((Application.Current.MainWindow as MainWindow)).IsActive)Keyboard.Focus((Application.Current.MainWindow as MainWindow).EmptyFocusTextBox);};

			Loaded+=(s,e)=>{
				var TmpText=Text;
				var TmpWeight=this.FontWeight;

				// Width is reset to NaN so the measurement is not bounded by an earlier fixed
				// width. The box is then sized to fit MaxLengthString in bold, and the real text
				// and weight are put back.
				this.Width=double.NaN;
				Text=MaxLengthString;
                this.FontWeight=FontWeights.Bold;
                this.Measure(Macro.MaxSize);

				this.Width= this.DesiredSize.Width;

				Text=TmpText;
				this.FontWeight=TmpWeight;
			};
			GotKeyboardFocus+=(s,e)=>{this.FontWeight=FontWeights.Bold;this.SelectAll();};
			// Marking the click as handled stops it from placing a caret, so GotKeyboardFocus can
			// select all the text.
			PreviewMouseLeftButtonDown+=(s,e)=>{Keyboard.Focus(this);e.Handled=true;};
			LostKeyboardFocus+=TextBoxLostKeyboardFocus;

            this.TextChanged += (s,e)=>{
				var tmpText = Text.Trim();
				double d;
                // A lone sign or decimal point keeps the normal style because it is unfinished
                // input.
                this.FontStyle=(tmpText.Equals("-") || tmpText.Equals("+") || tmpText.Equals(".") || double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))? FontStyles.Normal : FontStyles.Italic;
            };
			PreviewKeyDown+=TextKeyEventHandler;
			// For example, with a value of 3 and LargeChange 5, one wheel step up gives 8.
			MouseWheel+=(s,e)=>{SetValue(DoubleValue + Math.Sign(e.Delta) * LargeChange,true);};
		}


		private void TextKeyEventHandler(object sender , KeyEventArgs e){switch(e.Key){
			// Enter commits through the same path as losing focus.
			case Key.Return:TextBoxLostKeyboardFocus(null,null);this.SelectAll();e.Handled=true;break;
			// Escape throws away the typed text by rewriting it from the stored value, and raises
			// no event.
			case Key.Escape:SetValue(DoubleValue,false);this.SelectAll();e.Handled=true;break;
			case Key.Up:SetValue(DoubleValue + SmallChange,true);e.Handled=true;break;
			case Key.Down:SetValue(DoubleValue - SmallChange,true);e.Handled=true;break;
			case Key.Right:break;
		}}

		private void TextBoxLostKeyboardFocus(object sender , KeyboardFocusChangedEventArgs e) {
			double val;
			// Parses invariant text, as UpdateText writes it, so "1.5" reads back on any system.
			if(double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out val)){
                SetValue(val , true);
			}else{
                UpdateText();
			}
		}

		public void UpdateText(){

			// Math.Round rounds midpoints to even by default, so with IsDouble false a value of
			// 2.5 is shown as 2.
			var tmp =IsDouble ? Math.Round(DoubleValue,2) : (int)Math.Round(DoubleValue);

			if(HideZero && (tmp == 0)){
				Text=null;
			}else{
				Text=tmp.ToString(CultureInfo.InvariantCulture);
			}
			if(BoldView){
				// This compares the unrounded value to Default exactly.
				this.FontWeight=(DoubleValue == Default) ? FontWeights.Normal : FontWeights.Bold;
				SetTextBlockBold((ForceTextBlockBold) || (DoubleValue != Default));
			}else{if(this.IsKeyboardFocused == false)this.FontWeight=FontWeights.Normal;}
        }

        public void SetTextBlockBold(bool isBold)
        {
            // This needs Parent to be a Panel and KeyName to be set. Only the first
            // SliderTextBlock sibling with a matching KeyName is updated.
            foreach (UIElement item in (Parent as Panel).Children)
            {
                if (item is SliderTextBlock)
                {
                    if (KeyName.Equals((item as SliderTextBlock).KeyName))
                    {
                        (item as SliderTextBlock).SetNormalWeight(!isBold);
                        break;
                    }
                }
            }
        }

		public void SetValue(double val,bool raiseEvent){
			// For example, with Minimum -100 and Maximum 100, a value of 130 is stored as 100. The
			// event is raised after the value is stored and before the text is refreshed.
			_DoubleValue= Math.Min(Maximum , Math.Max(Minimum , val));
			if(raiseEvent){this.RaiseEvent(new RoutedEventArgs(NumberBox.ValueChangeEvent , this));}
			UpdateText();
		}
    }
}
