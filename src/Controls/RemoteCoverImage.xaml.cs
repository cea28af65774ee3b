/*
 * Shows a cover image loaded from ImageUrl through RemoteImageCache, with a placeholder until it
 * arrives. Loading starts on Loaded and on each ImageUrl change while loaded. Each new load
 * cancels the one before it, and Unloaded cancels the current load.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FenlaRex.Diagnostics;
using FenlaRex.Services;

namespace FenlaRex.Controls
{
    public partial class RemoteCoverImage : UserControl
    {
        private CancellationTokenSource? _loadCts;

        public string ImageUrl
        {
            get => (string)GetValue(ImageUrlProperty);
            set => SetValue(ImageUrlProperty, value);
        }

        public static readonly DependencyProperty ImageUrlProperty =
            DependencyProperty.Register(nameof(ImageUrl), typeof(string),
                typeof(RemoteCoverImage),
                new PropertyMetadata(null, OnImageUrlChanged));

        public RemoteCoverImage()
        {
            InitializeComponent();
            Loaded += (_, _) => _ = LoadImageAsync(ImageUrl);
            Unloaded += (_, _) => _loadCts?.Cancel();
        }

        private static void OnImageUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Changes made before the control loads are skipped; the Loaded handler then loads
            // whatever URL is current.
            if (d is RemoteCoverImage instance && instance.IsLoaded)
            {
                _ = instance.LoadImageAsync((string)e.NewValue);
            }
        }

        private async Task LoadImageAsync(string? url)
        {
            // Cancelling and replacing the token source keeps a slower, older load from
            // overwriting a newer image.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            // Resets to the placeholder first, so an empty or whitespace URL, a failure or a null
            // result all leave the placeholder showing.
            coverImage.Source = null;
            placeholder.Visibility = Visibility.Visible;

            if (string.IsNullOrWhiteSpace(url)) return;

            try
            {
                var image = await RemoteImageCache.GetOrLoadAsync(url!, ct);
                // The token is checked again after the await, because a result can still come back
                // after this load was superseded.
                if (ct.IsCancellationRequested || image == null) return;

                coverImage.Source = image;
                placeholder.Visibility = Visibility.Collapsed;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Other failures are logged as warnings, and the placeholder stays visible.
                FileLogger.Warn($"封面加载失败: {ex.Message}");
            }
        }
    }
}
