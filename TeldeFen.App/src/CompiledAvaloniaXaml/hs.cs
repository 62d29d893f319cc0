/*
 * Builds the application's shared look in code: epp fills a Styles collection with colour and
 * brush resources, then appends styles for buttons, inputs, text and bordered containers. Every
 * brush setter goes through Resource, which looks its key up at run time, so the styles can be
 * added before any deferred brush is built and they follow later changes to those keys. The
 * selector helpers Of, PresenterIn and BorderIn build type selectors and reach into control
 * templates, and PresenterStyle bundles the three brush setters used for button states. The order
 * of the Add calls matters: when two styles match the same element and set the same property, the
 * one added later wins.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class hs
    {
        /// <summary>
        /// Shared by every transition below, so the hover scale and the presenter brush fades both
        /// run for 120 ms.
        /// </summary>
        private static readonly TimeSpan TransitionTime = TimeSpan.FromMilliseconds(120);

        /// <summary>
        /// The Resources of the given Styles must be a concrete ResourceDictionary, or the cast
        /// below throws InvalidCastException. The service provider argument is not used.
        /// </summary>
        public static void epp(IServiceProvider serviceProvider, Styles styles)
        {
            var resources = styles.Resources;
            // Stored as Color structs rather than brushes, so they suit Color-typed properties.
            // Their keys end in Color, which keeps them apart from the brush keys registered next.
            resources.Add("BrandOrangeColor", Color.FromUInt32(0xFFF57C00));
            resources.Add("BrandOrangeHoverColor", Color.FromUInt32(0xFFE06F00));
            resources.Add("BrandOrangeSoftColor", Color.FromUInt32(0xFFFFF3E6));

            // AddDeferred is on the concrete ResourceDictionary rather than the interface, hence
            // the cast. Each factory runs only when its key is first requested, not here.
            var dictionary = (ResourceDictionary)resources;
            // Keys map one to one onto Build_1 through Build_13 in order. Renaming a key here
            // breaks every Resource setter below that still uses the old name.
            dictionary.AddDeferred("BrandOrange", XamlClosure_1.Build_1);
            dictionary.AddDeferred("BrandOrangeHover", XamlClosure_1.Build_2);
            dictionary.AddDeferred("BrandOrangeSoft", XamlClosure_1.Build_3);
            dictionary.AddDeferred("Ink", XamlClosure_1.Build_4);
            dictionary.AddDeferred("InkMuted", XamlClosure_1.Build_5);
            dictionary.AddDeferred("Paper", XamlClosure_1.Build_6);
            dictionary.AddDeferred("Line", XamlClosure_1.Build_7);
            dictionary.AddDeferred("Focus", XamlClosure_1.Build_8);
            dictionary.AddDeferred("Danger", XamlClosure_1.Build_9);
            dictionary.AddDeferred("DangerSoft", XamlClosure_1.Build_10);
            dictionary.AddDeferred("DisabledFill", XamlClosure_1.Build_11);
            dictionary.AddDeferred("DisabledInk", XamlClosure_1.Build_12);
            dictionary.AddDeferred("White", XamlClosure_1.Build_13);

            // Base style for every Button. The render transform starts at scale(1.0) with its
            // origin at the centre, so the transition has a start value and scales about the
            // middle. For example, a 100 by 32 button at scale(1.03) grows by 1.5 px on each side
            // and about 0.5 px at top and bottom.
            var button = Of<Button>();

            // Buttons
            styles.Add(new Style
            {
                Selector = button,
                Setters =
                {
                    Resource(TemplatedControl.BackgroundProperty, "White"),
                    Resource(TemplatedControl.ForegroundProperty, "Ink"),
                    Resource(TemplatedControl.BorderBrushProperty, "Line"),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    new Setter(Layoutable.MinHeightProperty, 32d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 6, 14, 6)),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.0)")),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new TransformOperationsTransition
                        {
                            // Only the render transform animates at the Button level. Brush
                            // changes are animated on the inner presenter by the next style.
                            Property = Visual.RenderTransformProperty,
                            Duration = TransitionTime,
                            Easing = new CubicEaseOut()
                        }
                    })
                }
            });

            // The brush fades sit on the template's PART_ContentPresenter because the state styles
            // below set brushes on that presenter, not on the Button. A transition on the Button's
            // own Background would not see those changes.
            styles.Add(new Style
            {
                Selector = PresenterIn(Of<Button>()),
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition { Property = ContentPresenter.BackgroundProperty, Duration = TransitionTime },
                        new BrushTransition { Property = ContentPresenter.BorderBrushProperty, Duration = TransitionTime }
                    })
                }
            });

            // The pressed style is added after this one, so a button held down under the pointer
            // gets scale(0.98) rather than 1.03.
            styles.Add(new Style
            {
                Selector = Of<Button>().Class(":pointerover"),
                Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.03)")) }
            });

            // On hover the presenter takes the soft fill and the BrandOrange border, while the
            // text stays Ink.
            styles.Add(PresenterStyle(PresenterIn(Of<Button>().Class(":pointerover")), "BrandOrangeSoft", "BrandOrange", "Ink"));

            styles.Add(new Style
            {
                Selector = Of<Button>().Class(":pressed"),
                Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.98)")) }
            });

            // Pressed differs from hover only in its border brush, which is BrandOrangeHover.
            styles.Add(PresenterStyle(PresenterIn(Of<Button>().Class(":pressed")), "BrandOrangeSoft", "BrandOrangeHover", "Ink"));

            // Added after hover and pressed, so a disabled button stays at scale(1.0). Clearing
            // Transitions makes any scale change snap instead of animating. Only the Button's own
            // transitions are cleared; the presenter keeps its brush fades from the earlier
            // presenter style.
            styles.Add(new Style
            {
                Selector = Of<Button>().Class(":disabled"),
                Setters =
                {
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.0)")),
                    new Setter(Animatable.TransitionsProperty, null)
                }
            });

            // Because these disabled presenter brushes come later than the hover and pressed
            // presenter styles, they win over them for plain buttons.
            styles.Add(PresenterStyle(PresenterIn(Of<Button>().Class(":disabled")), "DisabledFill", "Line", "DisabledInk"));

            // Primary and accent buttons
            styles.Add(new Style
            {
                Selector = Selectors.Or(Of<Button>().Class("primary"), Of<Button>().Class("accent")),
                Setters =
                {
                    Resource(TemplatedControl.BackgroundProperty, "BrandOrange"),
                    Resource(TemplatedControl.BorderBrushProperty, "BrandOrange"),
                    Resource(TemplatedControl.ForegroundProperty, "White"),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(18, 6, 18, 6))
                }
            });

            // Rest-state presenter brushes for primary and accent buttons. This selector names no
            // state, and it comes after the generic hover, pressed and disabled presenter styles,
            // so it overrides all three for these buttons. The state styles that follow restore
            // their own looks; moving this one below them would leave these buttons on BrandOrange
            // in every state.
            styles.Add(PresenterStyle(
                Selectors.Or(PresenterIn(Of<Button>().Class("primary")), PresenterIn(Of<Button>().Class("accent"))),
                "BrandOrange", "BrandOrange", "White"));

            // Hover and pressed (next) use the same brushes, so a press shows no colour change,
            // only the scale step from 1.03 down to 0.98.
            styles.Add(PresenterStyle(
                Selectors.Or(PresenterIn(Of<Button>().Class("primary").Class(":pointerover")), PresenterIn(Of<Button>().Class("accent").Class(":pointerover"))),
                "BrandOrangeHover", "BrandOrangeHover", "White"));

            styles.Add(PresenterStyle(
                Selectors.Or(PresenterIn(Of<Button>().Class("primary").Class(":pressed")), PresenterIn(Of<Button>().Class("accent").Class(":pressed"))),
                "BrandOrangeHover", "BrandOrangeHover", "White"));

            // This style is needed because the rest-state presenter style above comes after the
            // generic disabled one. Without it, a disabled primary or accent button would keep the
            // BrandOrange fill.
            styles.Add(PresenterStyle(
                Selectors.Or(PresenterIn(Of<Button>().Class("primary").Class(":disabled")), PresenterIn(Of<Button>().Class("accent").Class(":disabled"))),
                "DisabledFill", "Line", "DisabledInk"));

            // Danger buttons
            styles.Add(new Style
            {
                Selector = Of<Button>().Class("danger"),
                Setters =
                {
                    Resource(TemplatedControl.BackgroundProperty, "White"),
                    Resource(TemplatedControl.BorderBrushProperty, "Danger"),
                    Resource(TemplatedControl.ForegroundProperty, "Danger")
                }
            });

            // Danger buttons have no rest-state presenter style, so the generic presenter styles
            // still apply except in these two states. Added later, these replace the generic hover
            // and press brushes with the danger pair. A disabled danger button falls back to the
            // generic disabled presenter style.
            styles.Add(PresenterStyle(PresenterIn(Of<Button>().Class("danger").Class(":pointerover")), "DangerSoft", "Danger", "Danger"));
            styles.Add(PresenterStyle(PresenterIn(Of<Button>().Class("danger").Class(":pressed")), "DangerSoft", "Danger", "Danger"));

            // Inputs
            styles.Add(new Style
            {
                Selector = Of<TextBox>(),
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 32d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    Resource(TemplatedControl.BorderBrushProperty, "Line"),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                    new Setter(TemplatedControl.FontSizeProperty, 14d)
                }
            });

            // This style reaches the template Border named PART_BorderElement, so it matches
            // nothing if the TextBox template has no Border of that name. A focused box gets the
            // Focus brush and a 2 px border.
            styles.Add(new Style
            {
                Selector = BorderIn(Of<TextBox>().Class(":focus"), "PART_BorderElement"),
                Setters =
                {
                    Resource(Border.BorderBrushProperty, "Focus"),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2, 2, 2, 2))
                }
            });

            // Added after the focus style, so a box that is focused and hovered shows the InkMuted
            // brush. It keeps the 2 px thickness, because this style sets only the brush.
            styles.Add(new Style
            {
                Selector = BorderIn(Of<TextBox>().Class(":pointerover"), "PART_BorderElement"),
                Setters = { Resource(Border.BorderBrushProperty, "InkMuted") }
            });

            styles.Add(new Style
            {
                Selector = Of<ComboBox>(),
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 32d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    Resource(TemplatedControl.BorderBrushProperty, "Line"),
                    new Setter(TemplatedControl.FontSizeProperty, 14d)
                }
            });

            // In the ComboBox template the border to restyle is named Background. The focus-within
            // class also matches while focus sits on an element inside the ComboBox, so either
            // case gets the 2 px Focus border.
            styles.Add(new Style
            {
                Selector = Selectors.Or(BorderIn(Of<ComboBox>().Class(":focus"), "Background"), BorderIn(Of<ComboBox>().Class(":focus-within"), "Background")),
                Setters =
                {
                    Resource(Border.BorderBrushProperty, "Focus"),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2, 2, 2, 2))
                }
            });

            // All the input types here share MinHeight 32 and corner radius 4, the same values the
            // Button base style uses.
            styles.Add(new Style
            {
                Selector = Of<DatePicker>(),
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 32d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4))
                }
            });

            styles.Add(new Style
            {
                Selector = Of<NumericUpDown>(),
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 32d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    Resource(TemplatedControl.BorderBrushProperty, "Line")
                }
            });

            styles.Add(new Style
            {
                Selector = Of<CheckBox>(),
                Setters = { new Setter(Layoutable.MinHeightProperty, 32d) }
            });

            // Text
            styles.Add(new Style
            {
                Selector = Of<TextBlock>().Class("head"),
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.FontSizeProperty, 14d),
                    Resource(TextBlock.ForegroundProperty, "Ink")
                }
            });

            // Classes combine. A TextBlock with both head and muted gets SemiBold 14 from head and
            // InkMuted from muted, because muted is added later and sets the foreground again.
            styles.Add(new Style
            {
                Selector = Of<TextBlock>().Class("muted"),
                Setters = { Resource(TextBlock.ForegroundProperty, "InkMuted") }
            });

            // The label class uses the same muted foreground and also centres the text vertically
            // in the space its parent gives it.
            styles.Add(new Style
            {
                Selector = Of<TextBlock>().Class("label"),
                Setters =
                {
                    Resource(TextBlock.ForegroundProperty, "InkMuted"),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Containers
            styles.Add(new Style
            {
                Selector = Of<Border>().Class("card"),
                Setters =
                {
                    Resource(Border.BackgroundProperty, "White"),
                    Resource(Border.BorderBrushProperty, "Line"),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(6, 6, 6, 6)),
                    new Setter(Decorator.PaddingProperty, new Thickness(16, 16, 16, 16))
                }
            });

            // A corner radius of 3 is half the 6 px width, so the bar's short ends are fully
            // rounded. Its height comes from layout.
            styles.Add(new Style
            {
                Selector = Of<Border>().Class("accent-bar"),
                Setters =
                {
                    Resource(Border.BackgroundProperty, "BrandOrange"),
                    new Setter(Layoutable.WidthProperty, 6d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(3, 3, 3, 3))
                }
            });
        }

        /// <summary>
        /// Starts a selector chain with no previous selector. OfType matches a control's style key
        /// exactly, so unlike Selectors.Is it skips subclasses that report their own style key.
        /// </summary>
        private static Selector Of<T>() => Selectors.OfType(null, typeof(T));

        /// <summary>
        /// Crosses into the owner's control template and picks the ContentPresenter named
        /// PART_ContentPresenter. The owner selector, including any state classes, still decides
        /// which controls qualify.
        /// </summary>
        private static Selector PresenterIn(Selector owner) =>
            owner.Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter");

        /// <summary>
        /// Works like PresenterIn but targets a template Border whose name the caller supplies,
        /// because TextBox and ComboBox name their borders differently.
        /// </summary>
        private static Selector BorderIn(Selector owner, string name) =>
            owner.Template().OfType(typeof(Border)).Name(name);

        /// <summary>
        /// DynamicResourceExtension resolves the key through the styled element's resource lookup
        /// at run time and follows later changes. Because of this, the styles do not depend on when
        /// the brushes are registered or built.
        /// </summary>
        private static Setter Resource(AvaloniaProperty property, string key) =>
            new Setter(property, new DynamicResourceExtension(key));

        /// <summary>
        /// The brush factories <see cref="epp"/> registers as deferred resources, one per brush
        /// key in the same order. The three brand brushes use the colours epp adds as Color
        /// resources; the rest take the colours the windows' markup writes as literals.
        /// </summary>
        private static class XamlClosure_1
        {
            /// <summary>
            /// Each call builds a new SolidColorBrush. The uint packs alpha in its top byte,
            /// followed by red, green and blue.
            /// </summary>
            private static object Brush(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

            /// <summary>
            /// Every factory ignores its service provider and returns a brush with a fixed value.
            /// </summary>
            public static object Build_1(IServiceProvider? provider) => Brush(0xFFF57C00);  // BrandOrange
            public static object Build_2(IServiceProvider? provider) => Brush(0xFFE06F00);  // BrandOrangeHover
            public static object Build_3(IServiceProvider? provider) => Brush(0xFFFFF3E6);  // BrandOrangeSoft
            public static object Build_4(IServiceProvider? provider) => Brush(0xFF1A1A1A);  // Ink
            public static object Build_5(IServiceProvider? provider) => Brush(0xFF6B6B6B);  // InkMuted
            public static object Build_6(IServiceProvider? provider) => Brush(0xFFF2F2F2);  // Paper
            public static object Build_7(IServiceProvider? provider) => Brush(0xFFD0D0D0);  // Line
            /// <summary>
            /// Focus uses the same value as Build_1 but is a separate key and a separate brush
            /// object.
            /// </summary>
            public static object Build_8(IServiceProvider? provider) => Brush(0xFFF57C00);  // Focus
            public static object Build_9(IServiceProvider? provider) => Brush(0xFFB00020);  // Danger
            public static object Build_10(IServiceProvider? provider) => Brush(0xFFFDECEE); // DangerSoft
            public static object Build_11(IServiceProvider? provider) => Brush(0xFFF2F2F2); // DisabledFill
            public static object Build_12(IServiceProvider? provider) => Brush(0xFF9A9A9A); // DisabledInk
            public static object Build_13(IServiceProvider? provider) => Brush(0xFFFFFFFF); // White
        }

        /// <summary>
        /// Bundles the background, border brush and foreground setters for a presenter selector, in
        /// that argument order, which every call above follows. All three setters go through
        /// Resource, so each state style only names keys.
        /// </summary>
        private static Style PresenterStyle(Selector selector, string background, string borderBrush, string foreground) =>
            new Style
            {
                Selector = selector,
                Setters =
                {
                    Resource(ContentPresenter.BackgroundProperty, background),
                    Resource(ContentPresenter.BorderBrushProperty, borderBrush),
                    Resource(ContentPresenter.ForegroundProperty, foreground)
                }
            };
    }
}
