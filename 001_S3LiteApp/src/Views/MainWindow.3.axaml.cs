/*
 * Builds, in code, the controls that item templates in MainWindow produce: an account card, a
 * breadcrumb host panel, a single breadcrumb entry and a horizontal wrap panel. Each Build method
 * receives the loader's service provider and returns a new control tree. Build_15 and Build_17
 * first resolve the owning MainWindow so they can attach its event handlers and look up its
 * resources. Item text comes from reflection bindings against the item's DataContext. Search
 * highlighting and the breadcrumb command are read from an ancestor's DataContext instead.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using S3Lite.App.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace S3Lite.App.Views;

public partial class MainWindow : Window
{
	private partial class XamlClosure_5
	{
		/// <summary>
		/// Expects the provider to supply an IRootObjectProvider whose root object is a MainWindow.
		/// The builders use that window instance for both handlers and resource lookups.
		/// </summary>
		private static MainWindow GetRootWindow(IServiceProvider serviceProvider)
		{
			var provider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
			return (MainWindow)provider.RootObject;
		}

		/// <summary>
		/// The binding resolves from the nearest ItemsControl ancestor, so every card highlights
		/// the list's shared search text rather than a property of its own item.
		/// </summary>
		private static ReflectionBinding CreateAccountSearchBinding()
		{
			return new ReflectionBinding("DataContext.AccountSearchText")
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
				{
					AncestorType = typeof(ItemsControl)
				}
			};
		}

		/// <summary>
		/// Produces one card per account item, showing its Name and Endpoint with search matches
		/// highlighted.
		/// </summary>
		public static object Build_15(IServiceProvider serviceProvider)
		{
			MainWindow root = GetRootWindow(serviceProvider);

			var card = new Border
			{
				Margin = new Thickness(0.0, 7.0, 0.0, 7.0),
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			card.Classes.Add("accountcard");
			// Registering for both Direct and Bubble lets taps on the icon or text children still
			// reach OnAccountCardTapped.
			card.AddHandler(InputElement.TappedEvent, root.OnAccountCardTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

			var dockPanel = new DockPanel();
			card.Child = dockPanel;

			var rowPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 14.0,
				VerticalAlignment = VerticalAlignment.Center
			};
			dockPanel.Children.Add(rowPanel);

			var iconBorder = new Border
			{
				Width = 42.0,
				Height = 42.0,
				CornerRadius = new CornerRadius(11.0, 11.0, 11.0, 11.0),
				VerticalAlignment = VerticalAlignment.Center
			};
			// A resource observable keeps the brush in step when the resource changes later,
			// unlike a one-time lookup.
			iconBorder.Bind(Border.BackgroundProperty, iconBorder.GetResourceObservable("PrimarySurfaceBrush"));
			rowPanel.Children.Add(iconBorder);

			var icon = new Path
			{
				Data = root.FindResource("IconDatabase") as Geometry,
				Width = 22.0,
				Height = 22.0,
				Stretch = Stretch.Uniform,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			icon.Bind(Shape.FillProperty, icon.GetResourceObservable("PrimaryBrush"));
			iconBorder.Child = icon;

			var textPanel = new StackPanel
			{
				Spacing = 3.0,
				VerticalAlignment = VerticalAlignment.Center
			};
			rowPanel.Children.Add(textPanel);

			var nameText = new HighlightTextBlock
			{
				FontWeight = FontWeight.SemiBold,
				FontSize = 14.0
			};
			nameText.Bind(HighlightTextBlock.SourceTextProperty, new ReflectionBinding("Name"));
			nameText.Bind(HighlightTextBlock.HighlightTextProperty, CreateAccountSearchBinding());
			textPanel.Children.Add(nameText);

			var endpointText = new HighlightTextBlock
			{
				FontSize = 11.0
			};
			endpointText.Bind(HighlightTextBlock.SourceTextProperty, new ReflectionBinding("Endpoint"));
			endpointText.Bind(TextBlock.ForegroundProperty, endpointText.GetResourceObservable("TextTertiaryBrush"));
			endpointText.Bind(HighlightTextBlock.HighlightTextProperty, CreateAccountSearchBinding());
			textPanel.Children.Add(endpointText);

			return card;
		}

		public static object Build_16(IServiceProvider serviceProvider)
		{
			var panel = new BreadcrumbFitPanel();
			// Template priority lets a style or local value override this alignment.
			panel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
			return panel;
		}

		public static object Build_17(IServiceProvider serviceProvider)
		{
			MainWindow root = GetRootWindow(serviceProvider);

			var crumbPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 2.0,
				VerticalAlignment = VerticalAlignment.Center
			};

			var crumbButton = new Button
			{
				Theme = root.FindResource("CrumbButtonTheme") as ControlTheme,
				VerticalAlignment = VerticalAlignment.Center
			};
			crumbButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("Name"));
			crumbButton.Classes.Add("crumbbtn");
			// Adds the "current" class only while the item's IsCurrent is true, so styles can mark
			// the active crumb.
			crumbButton.BindClass("current", new ReflectionBinding("IsCurrent"), null);
			// The command lives on the window's selected session tab, not on the crumb item, so
			// the binding walks up to the Window's DataContext.
			crumbButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.SelectedSessionTab.BreadcrumbNavigateCommand")
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
			});
			// A path-less binding passes the crumb item itself as the command parameter.
			crumbButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
			// OnCrumbClick runs in addition to the bound command on each click.
			crumbButton.AddHandler(Button.ClickEvent, root.OnCrumbClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
			crumbButton.Bind(ToolTip.TipProperty, new ReflectionBinding("ClickTip"));
			crumbPanel.Children.Add(crumbButton);

			var chevron = new Path
			{
				Data = root.FindResource("IconChevronRight") as Geometry,
				Width = 10.0,
				Height = 10.0,
				Stretch = Stretch.Uniform,
				VerticalAlignment = VerticalAlignment.Center
			};
			chevron.Bind(Shape.FillProperty, chevron.GetResourceObservable("TextTertiaryBrush"));
			// The separator chevron appears only for items whose IsNavigable is true.
			chevron.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsNavigable"));
			crumbPanel.Children.Add(chevron);

			return crumbPanel;
		}

		public static object Build_18(IServiceProvider serviceProvider)
		{
			var panel = new WrapPanel();
			panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
			return panel;
		}
	}
}
