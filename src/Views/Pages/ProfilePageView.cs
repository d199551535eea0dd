/*
 * Code-behind for a profile page whose buttons drive a 3D skin viewer and upload a skin. Reset and
 * zoom clicks go straight to the viewer control. The upload click opens a single-PNG file picker
 * from the hosting main window and passes the chosen local path to the view model.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Avalonia.VisualTree;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.Components;
using ReactiveUI;
using Sentry;

namespace Gml.Launcher.Views.Pages;

public partial class ProfilePageView : ReactiveUserControl<ProfilePageViewModel>
{
	private Skin3DView _skinViewer;

	public ProfilePageView()
	{
		this.WhenActivated(disposables =>
		{
		});
		AvaloniaXamlLoader.Load(this);
		// Must follow Load, since named controls exist only afterwards; a missing control leaves
		// this null and the button handlers do nothing.
		_skinViewer = this.FindControl<Skin3DView>("SkinViewer");
	}

	private void OnResetSkinClick(object sender, RoutedEventArgs e)
	{
		_skinViewer?.ResetView();
	}

	private void OnZoomInClick(object sender, RoutedEventArgs e)
	{
		_skinViewer?.ZoomIn();
	}

	private void OnZoomOutClick(object sender, RoutedEventArgs e)
	{
		_skinViewer?.ZoomOut();
	}

	private async void OnUploadSkinClick(object sender, RoutedEventArgs e)
	{
		try
		{
			// No view model, or a host other than MainWindow, means no picker is available, so the
			// click is ignored.
			if (ViewModel == null || this.GetVisualRoot() is not MainWindow mainWindow)
			{
				return;
			}
			var files = await mainWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
			{
				Title = "Выберите скин 64 × 64",
				AllowMultiple = false,
				FileTypeFilter = new[]
				{
					new FilePickerFileType("PNG-скин")
					{
						Patterns = new[] { "*.png" },
						MimeTypes = new[] { "image/png" }
					}
				}
			});
			// A cancelled picker returns no files, so nothing is uploaded.
			if (files.Count == 1)
			{
				// Falls back to the URI's local path when no local path is reported; a blank
				// result skips the upload.
				var path = files[0].TryGetLocalPath() ?? files[0].Path.LocalPath;
				if (!string.IsNullOrWhiteSpace(path))
				{
					await ViewModel.UploadSkinAsync(path);
				}
			}
		}
		catch (Exception exception)
		{
			// The handler is async void, so errors must be caught here; they are reported to
			// Sentry and shown to the user.
			SentrySdk.CaptureException(exception);
			ViewModel?.ShowError("Error", "Не удалось загрузить скин. Попробуйте ещё раз.");
		}
	}
}
