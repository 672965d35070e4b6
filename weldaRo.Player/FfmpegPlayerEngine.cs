/*
 * Wraps a Flyleaf FFmpeg player behind the app's media engine interface and exposes a WPF host
 * control as the view. The constructor starts the process-wide Flyleaf engine if it is not already
 * loaded. It then builds the player and host, and turns player events and Status changes into
 * string states raised through StateChanged. Playback first routes the source through the local
 * playback proxy and opens the URI it returns. Track, aspect, progress and seek calls read or
 * write the player's current streams and config directly.
 */
using System.ComponentModel;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using FlyleafLib;
using FlyleafLib.Controls.WPF;
using FlyleafLib.MediaFramework.MediaStream;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Media;
using FlyPlayer=FlyleafLib.MediaPlayer.Player;
using AppAspectMode=weldaRo.Core.Domain.AspectMode;

namespace weldaRo.Player;

/// <summary>
/// Native playback through Flyleaf-managed FFmpeg.
/// </summary>
public sealed class FfmpegPlayerEngine:IMediaPlayerEngine
{
	readonly ILogger<FfmpegPlayerEngine> _logger;
	readonly ILocalPlaybackProxy _proxy;
	readonly FlyPlayer _player;
	readonly FlyleafHost _view;
	/// <summary>
	/// Set by DisposeAsync; only PlayAsync checks it and throws once disposed.
	/// </summary>
	bool _disposed;
	public FfmpegPlayerEngine(ILogger<FfmpegPlayerEngine> logger,ILocalPlaybackProxy proxy)
	{
		_logger=logger;
		_proxy=proxy;
		// The engine is static, so only the first instance starts it, loading FFmpeg from an
		// FFmpeg folder beside the app binaries.
		if(!Engine.IsLoaded)
			Engine.Start(new EngineConfig
			{
				FFmpegPath=Path.Combine(AppContext.BaseDirectory,"FFmpeg"),
				PluginsPath=string.Empty
			});

		var config=new Config();
		config.Video.VideoAcceleration=true;
		_player=new FlyPlayer(config);
		_view=new FlyleafHost{ Player=_player,Background=Brushes.Black };
		// Switching subtitles also raises Opening and OpenCompleted; filtering them keeps a
		// subtitle change from reporting the whole media as opening or playing.
		_player.Opening+=(_,args)=>{ if(!args.IsSubtitles) OnState("Opening"); };
		_player.OpenCompleted+=(_,args)=>{
			if(args.IsSubtitles) return;
			// On success, listeners get "Playing" and then "TracksChanged" so they can refetch
			// track lists; on failure they get only "Error".
			OnState(string.IsNullOrWhiteSpace(args.Error)?"Playing":"Error",args.Error);
			if(string.IsNullOrWhiteSpace(args.Error)) OnState("TracksChanged");
		};
		_player.BufferingStarted+=(_,_)=>OnState("Buffering 0%");
		_player.BufferingCompleted+=(_,args)=>OnState(string.IsNullOrWhiteSpace(args.Error)?"Playing":"Error",args.Error);
		// Status tells a natural end of media apart from an explicit stop.
		_player.PlaybackStopped+=(_,_)=>OnState(_player.Status==FlyleafLib.MediaPlayer.Status.Ended?"Ended":"Stopped");
		_player.PropertyChanged+=PlayerPropertyChanged;
	}
	public object? View=>_view;
	public bool IsPlaying=>_player.IsPlaying;
	public int Volume
	{
		get=>_player.Audio.Volume;
		// Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0.
		set=>_player.Audio.Volume=Math.Clamp(value,0,100);
	}
	public event EventHandler<PlayerStateChangedEventArgs>? StateChanged;
	public void Configure(bool hardwareDecoding,int networkCachingMs,bool adaptivePlayback=true,AppAspectMode aspectMode=AppAspectMode.Fit)
	{
		_player.Config.Video.VideoAcceleration=hardwareDecoding;
		// The setting is in ticks: 50 ms clamps to 100 ms (1,000,000 ticks), and 20000 ms clamps
		// to 15000 ms (150,000,000 ticks).
		_player.Config.Player.MinBufferDuration=TimeSpan.FromMilliseconds(Math.Clamp(networkCachingMs,100,15000)).Ticks;
		_player.Config.Decoder.LowDelay=adaptivePlayback;
		ApplyAspectMode(aspectMode);
	}
	public Task SetAspectModeAsync(AppAspectMode mode,CancellationToken cancellationToken=default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ApplyAspectMode(mode);
		return Task.CompletedTask;
	}
	void ApplyAspectMode(AppAspectMode mode)
	{
		// Fit and any unlisted mode fall back to Keep, the same as Original, while Zoom forces
		// 21:9.
		_player.Config.Video.AspectRatio=mode switch
		{
			AppAspectMode.Fill=>AspectRatio.Fill,
			AppAspectMode.Zoom=>new AspectRatio(21,9),
			AppAspectMode.Original=>AspectRatio.Keep,
			_=>AspectRatio.Keep
		};
	}
	public async Task PlayAsync(Uri source,bool isLive,CancellationToken cancellationToken=default)
	{
		ObjectDisposedException.ThrowIf(_disposed,this);
		var uri=await _proxy.CreatePlaybackUriAsync(source,isLive,cancellationToken).ConfigureAwait(false);
		// Cancellation is checked again after the proxy await, so a request cancelled meanwhile
		// opens nothing.
		cancellationToken.ThrowIfCancellationRequested();
		// Not awaited; the outcome arrives through the Opening and OpenCompleted handlers.
		_player.OpenAsync(uri.AbsoluteUri,true,true,true,true);
	}
	public Task PauseAsync(CancellationToken cancellationToken=default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// Acts as a toggle: calling it while paused resumes playback.
		if(_player.IsPlaying)_player.Pause(); else _player.Play();
		return Task.CompletedTask;
	}
	public Task StopAsync(CancellationToken cancellationToken=default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		_player.Stop();
		return Task.CompletedTask;
	}
	public Task SetAudioTrackAsync(int trackId,CancellationToken cancellationToken=default)
	{
		// Ids are matched against StreamIndex, the same id that ToTrack exposes; an unknown id
		// changes nothing.
		var stream=_player.Audio.Streams?.FirstOrDefault(stream=>stream.StreamIndex==trackId);
		if(stream is not null) _player.OpenAsync(stream,true,true);
		return Task.CompletedTask;
	}
	public Task SetSubtitleTrackAsync(int trackId,CancellationToken cancellationToken=default)
	{
		// A negative id, such as the -1 "Off" entry, disables subtitles in config instead of
		// opening a stream.
		if(trackId<0)
		{
			_player.Config.Subtitles.Enabled=false;
		}
		else
		{
			var stream=_player.Subtitles.Streams?.FirstOrDefault(stream=>stream.StreamIndex==trackId);
			if(stream is not null)
			{
				_player.Config.Subtitles.Enabled=true;
				_player.OpenAsync(stream,true,true);
			}
		}
		return Task.CompletedTask;
	}
	public Task SetAspectRatioAsync(string ratio,CancellationToken cancellationToken=default)
	{
		// A blank ratio resets to Keep; any other text is parsed by Flyleaf's AspectRatio.
		_player.Config.Video.AspectRatio=string.IsNullOrWhiteSpace(ratio)
			? AspectRatio.Keep
			: new AspectRatio(ratio);
		return Task.CompletedTask;
	}
	public Task<IReadOnlyList<PlayerTrackOption>> GetAudioTracksAsync(CancellationToken cancellationToken=default)
		=>Task.FromResult<IReadOnlyList<PlayerTrackOption>>((_player.Audio.Streams??[])
			.Select(ToTrack).ToArray());
	public Task<IReadOnlyList<PlayerTrackOption>> GetSubtitleTracksAsync(CancellationToken cancellationToken=default)
	{
		// "Off" comes first with id -1, matching the negative branch of SetSubtitleTrackAsync.
		var tracks=new List<PlayerTrackOption>{new(-1,"Off",null)};
		tracks.AddRange((_player.Subtitles.Streams??[]).Select(ToTrack));
		return Task.FromResult<IReadOnlyList<PlayerTrackOption>>(tracks);
	}
	public Task SetSubtitleAppearanceAsync(SubtitleAppearance appearance,CancellationToken cancellationToken=default)
	{
		return Task.CompletedTask;
	}
	public Task<PlaybackBitstreamInfo> GetBitstreamInfoAsync(CancellationToken cancellationToken=default)
	{
		// The overall player bitrate shows "Waiting" until it becomes nonzero.
		var video=_player.Video;
		var audio=_player.Audio;
		// Sample rate is shown in kHz, so 48000 becomes "48 kHz"; a zero width, rate or source
		// bitrate shows "Unknown".
		return Task.FromResult(new PlaybackBitstreamInfo(
			$"FFmpeg · D3D11{(video.VideoAcceleration?"VA":" software")}",
			video.Codec??"Unknown",audio.Codec??"Unknown",
			video.Width>0?$"{video.Width}×{video.Height}":"Unknown",
			video.FPS>0?$"{video.FPS:0.##} fps":"Unknown",
			video.BitRate>0?$"{video.BitRate:0} kb/s":"Unknown",
			_player.BitRate>0?$"{_player.BitRate:0} kb/s":"Waiting",
			audio.SampleRate>0?$"{audio.SampleRate/1000.0:0.#} kHz · {audio.Channels} ch":"Unknown"));
	}
	/// <summary>
	/// The buffered end is the current time plus the buffered duration, with negatives floored to
	/// zero, so 10 s plus 3 s gives 13 s.
	/// </summary>
	public Task<PlaybackProgress> GetProgressAsync(CancellationToken cancellationToken=default)
		=>Task.FromResult(new PlaybackProgress(
			TimeSpan.FromTicks(Math.Max(0,_player.CurTime)),
			TimeSpan.FromTicks(Math.Max(0,_player.Duration)),
			TimeSpan.FromTicks(Math.Max(0,_player.CurTime)+Math.Max(0,_player.BufferedDuration))));
	public Task SeekAsync(double normalizedPosition,CancellationToken cancellationToken=default)
	{
		// With no known duration, the seek is ignored; 0.25 of a 600 s duration seeks to 150 s.
		if(_player.Duration>0)_player.CurTime=(long)(_player.Duration*Math.Clamp(normalizedPosition,0,1));
		return Task.CompletedTask;
	}
	public ValueTask DisposeAsync()
	{
		// Repeat calls do nothing; the player is detached from the host before each is disposed.
		if(_disposed)return ValueTask.CompletedTask;
		_disposed=true;
		_view.Player=null;
		_view.Dispose();
		_player.Dispose();
		return ValueTask.CompletedTask;
	}
	void PlayerPropertyChanged(object? sender,PropertyChangedEventArgs args)
	{
		// Only Playing and Paused are forwarded here; other states arrive through the dedicated
		// events.
		if(args.PropertyName!="Status")return;
		if(_player.Status==FlyleafLib.MediaPlayer.Status.Playing)OnState("Playing");
		else if(_player.Status==FlyleafLib.MediaPlayer.Status.Paused)OnState("Paused");
	}
	/// <summary>
	/// Joins the title and language text with " · ", skipping blanks: "Commentary" plus "en" gives
	/// "Commentary · en", and if both are blank it gives "Track 3" for index 3.
	/// </summary>
	static PlayerTrackOption ToTrack(StreamBase stream)=>
		new(stream.StreamIndex,string.Join(" · ",
			new[]{stream.Title,stream.Language?.ToString()}.Where(value=>!string.IsNullOrWhiteSpace(value)))
			is {Length:>0} label?label:$"Track {stream.StreamIndex}",
			stream.Language?.ToString());
	void OnState(string state,string? error=null)
	{
		// Errors are logged as warnings before being raised with the state.
		if(error is not null)_logger.LogWarning("FFmpeg player error: {Error}",error);
		StateChanged?.Invoke(this,new(state,error));
	}
}
