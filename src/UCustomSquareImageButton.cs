/*
 * Square image button on a RelativeLayout that shows a PNG icon, named without its extension, with
 * an optional caption below it. It switches to a second PNG when the bindable isPressed property
 * changes. The constructor builds the layout once. isPressed's change handler calls updateState,
 * which replaces the image source. When a callback is given, a tap plays a shrink-and-restore
 * animation before calling it.
 */
using System;
using Xamarin.Forms;

namespace MELNOFEN
{
	public class UCustomSquareImageButton: ContentView
	{
		/// <summary>
		/// The binding mode is two-way, so changes made on the control flow back to the bound
		/// source. The change handler keeps the icon in step.
		/// </summary>
		public static readonly BindableProperty IsPressedProperty = BindableProperty.Create<UCustomSquareImageButton, bool>(p => p.isPressed, false, BindingMode.TwoWay, null, (bindable, oldValue, newValue) =>
			{
				var control = (UCustomSquareImageButton)bindable;
				control.updateState();
			}, null, null);

		public bool isPressed{
			get { return (bool)GetValue(IsPressedProperty); }
			set { SetValue(IsPressedProperty, value); }
		}

		Image _Image;
		Label _TextLabel;
		string pressedImage = "";
		RelativeLayout _Layout;
		double imagePadding;
		string normalImage;

		public UCustomSquareImageButton (string defaultImage, string secondaryImage = "", double imagepadding = 0.0, string text = "", Action Callback = null)
		{
			// With an empty or null default image the constructor returns early, leaving Content
			// unset and every field at its default.
			if (defaultImage == "" || defaultImage == null) {
				return;
			}
			normalImage = defaultImage;
			pressedImage = secondaryImage;
			imagePadding = imagepadding;
			_Layout = new RelativeLayout () {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				MinimumHeightRequest = 20,
				MinimumWidthRequest = 20,
				HeightRequest = 48,
				WidthRequest = 48
			};

			_Image = new Image () {
				Source = defaultImage+".png",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			if (text != "") {
				_TextLabel = new Label () {
					FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
					Text = text,
					TextColor = Color.White,
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalTextAlignment = TextAlignment.Center
				};
			}

			if (Callback != null) {
				addCallback (Callback);
			}

			if (text == "") {
				// Without a caption, the image fills the layout inset by imagePadding on every
				// side; for example, a 48x48 layout with padding 4 gives a 40x40 image at (4,4).
				_Layout.Children.Add (_Image, Constraint.RelativeToParent(p =>0+imagePadding), Constraint.RelativeToParent(p =>0+imagePadding), Constraint.RelativeToParent(p => p.Width - (2 * imagePadding)),Constraint.RelativeToParent(p => p.Height - (2 * imagePadding)));
			} else {
				_Layout.Children.Add (_Image,Constraint.RelativeToParent(p =>0+imagePadding), Constraint.RelativeToParent(p =>0+imagePadding), Constraint.RelativeToParent(p => p.Width - (2 * imagePadding)),Constraint.RelativeToParent(p => p.Height*0.65));
				// The label starts at the image's bottom edge and takes the remaining height less
				// the padding: with height 48 and padding 4, the image ends at 35.2 and the label
				// is 12.8 tall.
				_Layout.Children.Add (_TextLabel,
					Constraint.RelativeToView (_Image, (parent, view) => {
						return  0;
					}),
					Constraint.RelativeToView (_Image, (parent, view) => {
						return  view.Y + view.Height;
					}),
					Constraint.RelativeToParent(p => p.Width),
					Constraint.RelativeToView (_Image, (parent, view) => {
						return  parent.Height - (view.Height + imagePadding);
					}));
			}

			// Constraints that read the image's size are only right once that size is known, so
			// the layout is forced again whenever it changes.
			_Image.SizeChanged += delegate {
				_Layout.ForceLayout ();
			};

			Content = _Layout;
		}

		public void addCallback(Action _cb){
			_Layout.GestureRecognizers.Add (new TapGestureRecognizer {
				Command = new Command(async (o) => {
					// The scaling is awaited, so the callback runs only after about 400 ms of
					// animation.
					await this.ScaleTo(0.7,200,Easing.CubicOut);
					await this.ScaleTo(1.0,200,Easing.CubicIn);
					if(_cb!=null)
						_cb();
				})}
			);
		}

		public void updateState(){
			// Buttons built without a secondary image ignore isPressed.
			if(pressedImage=="")
				return;
			if (isPressed) {
				ButtonIcon = pressedImage+".png";
			} else {
				ButtonIcon = normalImage+".png";
			}
		}

		public ImageSource ButtonIcon { 
			get {
				return _Image.Source;
			} 
			set { _Image.Source = value;} 
		}
	}
}
