/*
 * Drives the scan page's progress visuals from a ScanViewModel. While IsScanning is true, a block
 * slides back and forth across the track, moved by a 16 ms dispatcher timer through a
 * TranslateTransform. When scanning stops, the block is hidden and the fill's width is set from
 * ProgressValue. Each DataContext change moves the PropertyChanged subscription to the new view
 * model. A one-time SizeChanged handler on the track retries whichever visual applies once layout
 * has given the track a width.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using DiskCleaner.ViewModels;

namespace DiskCleaner.Views;

/// <summary>
/// 扫描页：提供「活动感」。扫描时用一个来回滑动的流光条表示「正在工作」；
/// 完成后按百分比显示进度。通过代码驱动，不依赖 XAML Transform 类型，更稳。
/// </summary>
public partial class ScanPage : UserControl
{
    private ScanViewModel? _vm;
    private Border? _track;
    private Border? _fill;
    private Border? _block;
    private TranslateTransform _transform = null!;
    private DispatcherTimer? _timer;
    private double _pos;
    private bool _forward = true;
    /// <summary>
    /// ResolveParts runs on every data context change and state update, so this flag keeps the
    /// track's SizeChanged handler from being added more than once.
    /// </summary>
    private bool _sizeHandlerAttached;

    public ScanPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_vm != null)
        {
            // The handler is detached from the old view model first, so it no longer drives this
            // view, and its animation stops; a new view model that is scanning restarts it below.
            _vm.PropertyChanged -= OnVmPropertyChanged;
            StopAnimation();
        }

        _vm = DataContext as ScanViewModel;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            ResolveParts();
            UpdateState(_vm.IsScanning);
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(ScanViewModel.IsScanning):
                UpdateState(_vm.IsScanning);
                break;
            case nameof(ScanViewModel.ProgressValue):
                UpdateDeterminate();
                break;
        }
    }

    /// <summary>取模板子控件（运行时查找，兼容生成式 Root）。</summary>
    private void ResolveParts()
    {
        _track ??= this.FindControl<Border>("ProgressTrack");
        _fill ??= this.FindControl<Border>("ProgressFill");
        _block ??= this.FindControl<Border>("ScanBlock");
        // Reuses a TranslateTransform already on the block, or creates one only when the block
        // exists; if the block is missing, the field stays null despite its non-nullable type.
        _transform ??= (_block?.RenderTransform as TranslateTransform) ?? (_block != null ? new TranslateTransform() : null)!;
        if (_block != null && _transform != null && _block.RenderTransform == null)
        {
            _block.RenderTransform = _transform;
        }

        if (_track != null && !_sizeHandlerAttached)
        {
            _sizeHandlerAttached = true;
            // This lambda stays attached for the control's lifetime and reads _vm each time it
            // fires, so it follows later view models.
            _track.SizeChanged += (_, _) =>
            {
                if (_vm is { IsScanning: true })
                {
                    TryStartAnimation();
                }
                else
                {
                    UpdateDeterminate();
                }
            };
        }
    }

    private void UpdateState(bool scanning)
    {
        ResolveParts();
        if (_fill == null || _block == null)
        {
            return;
        }

        if (scanning)
        {
            // 扫描：显示来回滑动的进度块；轨道里的确定进度条隐藏
            _fill.IsVisible = false;
            _block.IsVisible = true;
            TryStartAnimation();
        }
        else
        {
            StopAnimation();
            _block.IsVisible = false;
            _fill.IsVisible = true;
            UpdateDeterminate();
        }
    }

    /// <summary>启动「来回滑动」动画。轨道过窄则先不运行，等有宽度后再启动。</summary>
    private void TryStartAnimation()
    {
        // A running timer makes repeated calls no-ops, so size changes during a scan never stack
        // timers.
        if (_timer != null || _track == null || _block == null || _transform == null)
        {
            return;
        }

        var trackW = _track.Bounds.Width;
        // Before layout, the width is 0, so no timer is created yet; the track's SizeChanged
        // handler calls back here once a width arrives.
        if (trackW < 20)
        {
            return;
        }

        // The block width is 20% of the track, at least 30. A 300-wide track gives 60; a 100-wide
        // track gives 20, raised to 30. It is fixed when the timer starts.
        var blockWidth = Math.Max(30, trackW * 0.20);
        _block.Width = blockWidth;

        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _timer.Tick += (_, _) =>
        {
            var tw = _track?.Bounds.Width ?? 0;
            if (tw < 20)
            {
                return;
            }

            // Each pass takes 50 ticks, about 0.8 s at 16 ms. Example: a 300-wide track with a
            // 60-wide block gives max 240 and step 4.8.
            var max = Math.Max(1, tw - blockWidth);
            var step = max / 50.0;
            _pos += _forward ? step : -step;
            // Clamps at either end and reverses direction, so the block never overshoots the
            // track.
            if (_pos >= max)
            {
                _pos = max;
                _forward = false;
            }

            if (_pos <= 0)
            {
                _pos = 0;
                _forward = true;
            }

            _transform.X = _pos;
        };
        _timer.Start();
    }

    private void StopAnimation()
    {
        _timer?.Stop();
        _timer = null;
        // Resetting position and direction makes the next start begin at the left edge moving
        // right.
        _pos = 0;
        _forward = true;
        if (_transform != null)
        {
            _transform.X = 0;
        }
    }

    private void UpdateDeterminate()
    {
        if (_vm == null || _track == null || _fill == null)
        {
            return;
        }

        var width = _track.Bounds.Width;
        if (width <= 0)
        {
            return;
        }

        // ProgressValue is read as a 0–100 percentage, clamped to the track. Example: 45 on a
        // 400-wide track gives a fill width of 180.
        var ratio = Math.Clamp(_vm.ProgressValue / 100.0, 0, 1);
        _fill.Width = width * ratio;
    }
}
