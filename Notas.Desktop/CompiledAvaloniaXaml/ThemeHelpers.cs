// Helpers for the compiled theme (Theme.axaml.cs): the XamlIl context and helpers that the XAML
// compiler would generate beside it, and the Theme builders for the palettes, fonts and Button template.
// XamlIlContext and XamlIlHelpers sit in the global namespace: inside CompiledAvaloniaXaml they would
// clash with the copies the XAML compiler emits into this assembly and into Avalonia's own.
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

internal static class XamlIlContext
{
    /// <summary>
    /// Service provider for the markup extensions of one compiled XAML file: the parent stack, the
    /// root object, the target of the value being provided and the base URI.
    /// </summary>
    internal sealed class Context<TTarget> : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlEagerParentStackProvider, IProvideValueTarget, IUriContext
    {
        /// <summary>
        /// The outer provider. It is asked last in GetService, and it is also the fallback for the
        /// parent stack and the root object.
        /// </summary>
        private readonly IServiceProvider? parent;
        /// <summary>
        /// Checked in array order after the four interfaces this class answers itself. The first
        /// provider whose type fits the requested service type wins, so an earlier entry hides a
        /// later one of a compatible type.
        /// </summary>
        private readonly object[] staticProviders;
        /// <summary>
        /// Plain fields set by the caller. RootObject falls back to the parent's root object when
        /// it is null. The other three are handed out as they are by the explicit interface members
        /// below.
        /// </summary>
        public object? RootObject, IntermediateRoot, ProvideTargetObject, ProvideTargetProperty;
        /// <summary>
        /// Taken from the parent's INameScope when one is offered, so names registered through a
        /// nested context land in the outer scope. Without a parent scope, a fresh NameScope is
        /// used.
        /// </summary>
        public INameScope AvaloniaNameScope;
        /// <summary>
        /// The innermost object is last. PushParent and PopParent keep it as a stack.
        /// DirectParentsStack exposes it in push order, while Parents walks it from the top down.
        /// </summary>
        public readonly List<object> ParentsStack = new();

        /// <summary>
        /// baseUri must be an absolute URI string; the Uri(string) constructor throws
        /// UriFormatException on a relative one.
        /// </summary>
        public Context(IServiceProvider? sp, object[] staticProviders, string baseUri)
        {
            parent = sp;
            this.staticProviders = staticProviders;
            BaseUri = new Uri(baseUri);
            AvaloniaNameScope = sp?.GetService(typeof(INameScope)) as INameScope ?? new NameScope();
        }

        /// <summary>
        /// Served through IUriContext. It starts as the constructor's baseUri and may be replaced
        /// later.
        /// </summary>
        public Uri BaseUri { get; set; }

        // The object pushed last is also the target of the markup extension that follows.
        public void PushParent(object parent) { ParentsStack.Add(parent); ProvideTargetObject = parent; }

        /// <summary>
        /// Each call must follow a PushParent. On an empty stack, RemoveAt(-1) throws
        /// ArgumentOutOfRangeException. Afterwards the target falls back to the new top, or to null
        /// when nothing is left.
        /// </summary>
        public void PopParent()
        {
            ParentsStack.RemoveAt(ParentsStack.Count - 1);
            ProvideTargetObject = ParentsStack.Count > 0 ? ParentsStack[^1] : null;
        }

        /// <summary>
        /// Resolution order: this object for its four served interfaces, then staticProviders, then
        /// the parent. It returns null when nothing matches and there is no parent. For example, a
        /// request for IUriContext returns this, whose BaseUri came from the constructor.
        /// </summary>
        public object? GetService(Type serviceType)
        {
            // These four are the only service types answered by this instance itself. Any other
            // type goes on to the static providers.
            if (serviceType == typeof(IRootObjectProvider) || serviceType == typeof(IAvaloniaXamlIlParentStackProvider)
                || serviceType == typeof(IProvideValueTarget) || serviceType == typeof(IUriContext))
                return this;
            foreach (var provider in staticProviders)
                if (serviceType.IsInstanceOfType(provider))
                    return provider;
            // With no parent, an unmatched request ends here with null.
            return parent?.GetService(serviceType);
        }

        /// <summary>
        /// Looked up through the parent on every access, not cached. It is null when there is no
        /// parent or the parent offers no parent stack provider.
        /// </summary>
        private IAvaloniaXamlIlParentStackProvider? ParentStack => parent?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) as IAvaloniaXamlIlParentStackProvider;

        /// <summary>
        /// Yields the nearest parent first, then the outer context's parents. For example, after
        /// pushing A and then B here, with an outer stack that yields X, the order is B, A, X.
        /// </summary>
        IEnumerable<object> IAvaloniaXamlIlParentStackProvider.Parents
        {
            get
            {
                for (var i = ParentsStack.Count - 1; i >= 0; i--)
                    yield return ParentsStack[i];
                // The outer chain is added only when the parent offers a parent stack provider;
                // otherwise the walk ends with this context's own stack.
                if (ParentStack is { } outer)
                    foreach (var item in outer.Parents)
                        yield return item;
            }
        }

        /// <summary>
        /// The live list itself, oldest first. This is the reverse of the order Parents yields.
        /// </summary>
        IReadOnlyList<object> IAvaloniaXamlIlEagerParentStackProvider.DirectParentsStack => ParentsStack;
        /// <summary>
        /// The outer parent stack provider is wrapped with AsEagerParentStackProvider so eager
        /// callers can walk it. Without an outer provider this is null.
        /// </summary>
        IAvaloniaXamlIlEagerParentStackProvider? IAvaloniaXamlIlEagerParentStackProvider.ParentProvider =>
            ParentStack is { } outer ? XamlIlRuntimeHelpers.AsEagerParentStackProvider(outer) : null;
        /// <summary>
        /// Prefers this context's own RootObject and otherwise asks the parent's
        /// IRootObjectProvider. The null-forgiving operator only silences the nullable warning; it
        /// does not stop a null from being returned.
        /// </summary>
        object IRootObjectProvider.RootObject => RootObject ?? (parent?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject!;
        object IRootObjectProvider.IntermediateRootObject => IntermediateRoot!;
        /// <summary>
        /// The target is whatever PushParent last set or PopParent restored, so it follows the
        /// parent stack.
        /// </summary>
        object IProvideValueTarget.TargetObject => ProvideTargetObject!;
        object IProvideValueTarget.TargetProperty => ProvideTargetProperty!;
    }
}

/// <summary>
/// Caches the property info that marks Setter.Value as the target when a markup extension inside a
/// setter provides its value.
/// </summary>
internal static class XamlIlHelpers
{
    /// <summary>
    /// Created on the first call to SetterValueProperty and reused on every later call.
    /// </summary>
    private static IPropertyInfo? setterValue;

    /// <summary>The Setter.Value property, the target of every markup extension in a setter.</summary>
    public static IPropertyInfo SetterValueProperty() => setterValue ??=
        new ClrPropertyInfo("Value", target => ((Setter)target).Value, (target, value) => ((Setter)target).Value = value, typeof(object));
}

namespace CompiledAvaloniaXaml
{
    public partial class Theme
    {
        /// <summary>
        /// Provides an empty map of XML namespaces through one shared instance.
        /// </summary>
        private sealed class NamespaceInfo : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static readonly IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new NamespaceInfo();
            public IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces { get; } =
                new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>();
        }

        /// <summary>
        /// Static builders for the theme's resources. Build_1 to Build_64 make the palette brushes,
        /// Build_65 to Build_67 the font families, and Build_68 the Button template.
        /// </summary>
        private static class XamlClosure_5
        {
            // One row per palette key, in the order the theme registers them: light, dark.
            // Build_1..32 read the light column, Build_33..64 the dark one.
            private static readonly uint[] Palette =
            {
                /* Bg.Title             */ 0xFFF1F1EF, 0xFF18191B,
                /* Bg.Nav               */ 0xFFF4F4F2, 0xFF1B1C1E,
                /* Bg.List              */ 0xFFF9F9F8, 0xFF1F2023,
                /* Bg.Editor            */ 0xFFFFFFFF, 0xFF232427,
                /* Bg.Sunken            */ 0xFFEBEBE8, 0xFF2D2E32,
                /* Bg.Popup             */ 0xFFFFFFFF, 0xFF2A2B2F,
                /* Drop.Background      */ 0x262F6FDB, 0x335B8FEA,
                /* Text.Primary         */ 0xFF1F2328, 0xFFE6E6E3,
                /* Text.Secondary       */ 0xFF555C64, 0xFFAEB1B6,
                /* Text.Tertiary        */ 0xFF666D75, 0xFF8D9197,
                /* Border.Subtle        */ 0xFFE2E2DF, 0xFF35363A,
                /* Border.Strong        */ 0xFFC6C6C2, 0xFF4D4F55,
                /* Accent               */ 0xFF2F6FDB, 0xFF2F6FDB,
                /* Accent.Text          */ 0xFF2358B8, 0xFF8AB0F5,
                /* Selection            */ 0xFFE4ECFB, 0xFF25334D,
                /* Selection.Border     */ 0xFFA9C3F0, 0xFF3E5B8F,
                /* Hover                */ 0x12000000, 0x17FFFFFF,
                /* Pressed              */ 0x21000000, 0x26FFFFFF,
                /* Danger               */ 0xFFC42828, 0xFFF07A7A,
                /* Danger.Bg            */ 0xFFFDECEC, 0xFF3B2022,
                /* Danger.Button        */ 0xFFC42828, 0xFFC42828,
                /* Danger.Button.Hover  */ 0xFFA61F1F, 0xFFD63A3A,
                /* Warning.Bg           */ 0xFFFFF5D9, 0xFF362D14,
                /* Warning.Text         */ 0xFF7A4E00, 0xFFF0C46A,
                /* Warning.Border       */ 0xFFEFC766, 0xFF6A5322,
                /* Code.Bg              */ 0xFFF2F2EF, 0xFF2D2E32,
                /* Code.Text            */ 0xFF3A4048, 0xFFD6D6D1,
                /* Md.Highlight         */ 0xFFFFEC99, 0xFF574617,
                /* Md.Highlight.Current */ 0xFFFFC53D, 0xFF7D5800,
                /* Segment.Active       */ 0xFFDCE7FA, 0xFF2A3B5C,
                /* Accent.Hover         */ 0xFF2862C7, 0xFF2A66CF,
                /* Accent.Pressed       */ 0xFF2155AE, 0xFF2459B8,
            };

            /// <summary>
            /// A font resource URI up to the '#'. The family name appended after it selects the
            /// font family inside the font files under Assets/Fonts.
            /// </summary>
            private const string Fonts = "avares://Notas.Desktop/Assets/Fonts#";

            /// <summary>
            /// Maps a builder number to a cell of the two-column table. n from 1 to 32 gives (n -
            /// 1) * 2, the light column; n from 33 to 64 gives (n - 33) * 2 + 1, the dark column.
            /// For example, n = 1 gives 0 (Bg.Title light), n = 33 gives 1 (Bg.Title dark) and n =
            /// 64 gives 63 (Accent.Pressed dark). Each call makes a new brush.
            /// </summary>
            private static object Brush(int n) => new ImmutableSolidColorBrush(Palette[n <= 32 ? (n - 1) * 2 : (n - 33) * 2 + 1]);

            /// <summary>
            /// Each Build_N returns Brush(N). Two builders share a line here only for layout. This
            /// first group covers the light column in the order of the table rows.
            /// </summary>
            public static object Build_1(IServiceProvider sp) => Brush(1); public static object Build_2(IServiceProvider sp) => Brush(2);
            public static object Build_3(IServiceProvider sp) => Brush(3); public static object Build_4(IServiceProvider sp) => Brush(4);
            public static object Build_5(IServiceProvider sp) => Brush(5); public static object Build_6(IServiceProvider sp) => Brush(6);
            public static object Build_7(IServiceProvider sp) => Brush(7); public static object Build_8(IServiceProvider sp) => Brush(8);
            public static object Build_9(IServiceProvider sp) => Brush(9); public static object Build_10(IServiceProvider sp) => Brush(10);
            public static object Build_11(IServiceProvider sp) => Brush(11); public static object Build_12(IServiceProvider sp) => Brush(12);
            public static object Build_13(IServiceProvider sp) => Brush(13); public static object Build_14(IServiceProvider sp) => Brush(14);
            public static object Build_15(IServiceProvider sp) => Brush(15); public static object Build_16(IServiceProvider sp) => Brush(16);
            public static object Build_17(IServiceProvider sp) => Brush(17); public static object Build_18(IServiceProvider sp) => Brush(18);
            public static object Build_19(IServiceProvider sp) => Brush(19); public static object Build_20(IServiceProvider sp) => Brush(20);
            public static object Build_21(IServiceProvider sp) => Brush(21); public static object Build_22(IServiceProvider sp) => Brush(22);
            public static object Build_23(IServiceProvider sp) => Brush(23); public static object Build_24(IServiceProvider sp) => Brush(24);
            public static object Build_25(IServiceProvider sp) => Brush(25); public static object Build_26(IServiceProvider sp) => Brush(26);
            public static object Build_27(IServiceProvider sp) => Brush(27); public static object Build_28(IServiceProvider sp) => Brush(28);
            public static object Build_29(IServiceProvider sp) => Brush(29); public static object Build_30(IServiceProvider sp) => Brush(30);
            public static object Build_31(IServiceProvider sp) => Brush(31); public static object Build_32(IServiceProvider sp) => Brush(32);
            /// <summary>
            /// From Build_33 on, the builders read the dark column, in the same row order as
            /// Build_1 to Build_32.
            /// </summary>
            public static object Build_33(IServiceProvider sp) => Brush(33); public static object Build_34(IServiceProvider sp) => Brush(34);
            public static object Build_35(IServiceProvider sp) => Brush(35); public static object Build_36(IServiceProvider sp) => Brush(36);
            public static object Build_37(IServiceProvider sp) => Brush(37); public static object Build_38(IServiceProvider sp) => Brush(38);
            public static object Build_39(IServiceProvider sp) => Brush(39); public static object Build_40(IServiceProvider sp) => Brush(40);
            public static object Build_41(IServiceProvider sp) => Brush(41); public static object Build_42(IServiceProvider sp) => Brush(42);
            public static object Build_43(IServiceProvider sp) => Brush(43); public static object Build_44(IServiceProvider sp) => Brush(44);
            public static object Build_45(IServiceProvider sp) => Brush(45); public static object Build_46(IServiceProvider sp) => Brush(46);
            public static object Build_47(IServiceProvider sp) => Brush(47); public static object Build_48(IServiceProvider sp) => Brush(48);
            public static object Build_49(IServiceProvider sp) => Brush(49); public static object Build_50(IServiceProvider sp) => Brush(50);
            public static object Build_51(IServiceProvider sp) => Brush(51); public static object Build_52(IServiceProvider sp) => Brush(52);
            public static object Build_53(IServiceProvider sp) => Brush(53); public static object Build_54(IServiceProvider sp) => Brush(54);
            public static object Build_55(IServiceProvider sp) => Brush(55); public static object Build_56(IServiceProvider sp) => Brush(56);
            public static object Build_57(IServiceProvider sp) => Brush(57); public static object Build_58(IServiceProvider sp) => Brush(58);
            public static object Build_59(IServiceProvider sp) => Brush(59); public static object Build_60(IServiceProvider sp) => Brush(60);
            public static object Build_61(IServiceProvider sp) => Brush(61); public static object Build_62(IServiceProvider sp) => Brush(62);
            public static object Build_63(IServiceProvider sp) => Brush(63); public static object Build_64(IServiceProvider sp) => Brush(64);

            // Font.UI, Font.Mono and Font.Icons. Absolute URIs: the provider given here has no base URI.
            public static object Build_65(IServiceProvider sp) => new FontFamily(Fonts + "IBM Plex Sans");
            /// <summary>
            /// Same asset prefix as Font.UI. Only the family name after '#' differs.
            /// </summary>
            public static object Build_66(IServiceProvider sp) => new FontFamily(Fonts + "IBM Plex Mono");
            /// <summary>
            /// The icon font family, addressed by the same absolute scheme as the other two fonts.
            /// </summary>
            public static object Build_67(IServiceProvider sp) => new FontFamily(Fonts + "lucide");

            /// <summary>
            /// The Button template: a single presenter that paints the button's background, border and
            /// content. The bindings go through IBinding so they take Template priority and the theme's
            /// presenter rules (hover, pressed, danger…) can override them.
            /// </summary>
            public static object Build_68(IServiceProvider sp)
            {
                // ContentControl templates look up their presenter by this part name, so the name
                // must stay exactly as it is.
                var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
                (AvaloniaProperty Target, AvaloniaProperty Source)[] bindings =
                {
                    (ContentPresenter.BackgroundProperty, TemplatedControl.BackgroundProperty),
                    (ContentPresenter.BorderBrushProperty, TemplatedControl.BorderBrushProperty),
                    (ContentPresenter.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty),
                    (ContentPresenter.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty),
                    (ContentPresenter.PaddingProperty, TemplatedControl.PaddingProperty),
                    (ContentPresenter.ContentProperty, ContentControl.ContentProperty),
                    (ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty),
                    (ContentPresenter.HorizontalContentAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty),
                    (ContentPresenter.VerticalContentAlignmentProperty, ContentControl.VerticalContentAlignmentProperty),
                };
                // Nine pairs in all. Each presenter property follows the property of the same
                // meaning on the templated Button. The cast selects the Bind overload that takes
                // an IBinding.
                foreach (var (target, source) in bindings)
                    presenter.Bind(target, (IBinding)new TemplateBinding(source));
                (sp.GetService(typeof(INameScope)) as INameScope)?.Register(presenter.Name, presenter);
                // The presenter was registered under its name only when sp offered an INameScope;
                // otherwise registration was skipped without error.
                return presenter;
            }
        }
    }
}
