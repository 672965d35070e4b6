/*
 * Backs the Live TV screen by listing channel categories, filtering channels, showing the
 * programme guide and running a muted preview of the selected channel. It works in one of two
 * modes. When both genre loaders are supplied it fetches genres from the network and then each
 * genre's channels on demand. Otherwise it reads every category and channel from the catalog at
 * once. Choosing a channel clears and reloads the guide and starts a preview; version counters and
 * cancellation sources make late results from an older selection drop out. Opening the full player
 * sets a flag so the next view unload leaves the playing stream running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Player;
using weldaRo.Core.Epg;

namespace weldaRo.App.ViewModels;

public sealed class LiveTvViewModel : ObservableObject,IHasCategoryAccess
{
 private readonly ProviderProfile _provider;
 private readonly ICatalogRepository _catalog;
 private readonly ISettingsStore _settingsStore;
 private readonly MediaPlayerEngineSelector _player;
 private readonly Func<MediaItem,Task<PlaybackSource>> _resolveSource;
 /// <summary>
 /// Called with the selected channel, the visible channel list, a source and whether the preview is
 /// still playing that same channel.
 /// </summary>
 private readonly Func<MediaItem,IReadOnlyList<MediaItem>,PlaybackSource,bool,Task> _openPlayback;
 private readonly Func<bool> _playbackAllowed;
 private readonly Action _showActivation;
 private readonly IEpgService? _epg;
 private Category? _selectedCategory;
 private MediaItem? _selectedChannel;
 private CancellationTokenSource? _epgCancellation;
 private CancellationTokenSource? _previewCancellation;
 /// <summary>
 /// Latest preview attempt; the full player awaits it when no finished source matches the selected
 /// channel.
 /// </summary>
 private Task<PlaybackSource?>? _previewSourceTask;
 /// <summary>
 /// Together with _previewChannelId, records which channel the last source belongs to, so it is
 /// reused only for that channel.
 /// </summary>
 private PlaybackSource? _previewSource;
 private string? _previewChannelId;
 /// <summary>
 /// Bumped for every preview start; a resolve that finishes with an older number discards its
 /// result.
 /// </summary>
 private int _previewVersion;
 private bool _isPreviewPlaying;
 /// <summary>
 /// Set just before the full player opens; the next unload then skips stopping the player and
 /// clears the flag.
 /// </summary>
 private bool _handoffToFullPlayer;
 /// <summary>
 /// Stops repeated view loads from attaching PlayerStateChanged more than once.
 /// </summary>
 private bool _stateSubscribed;
 private bool _isCinemaLayout;
 private readonly Func<CancellationToken,Task<IReadOnlyList<Category>>>? _loadGenres;
 private readonly Func<string,CancellationToken,Task<IReadOnlyList<MediaItem>>>? _loadGenreChannels;
 /// <summary>
 /// Exists only in network mode and is the parent of every per-genre fetch token, so cancelling it
 /// on dispose stops them all.
 /// </summary>
 private readonly CancellationTokenSource? _lifetime;
 private CancellationTokenSource? _genreLoad;
 /// <summary>
 /// Bumped by every start or cancel of a genre fetch; a result is applied only if its captured
 /// number still matches.
 /// </summary>
 private int _genreLoadVersion;
 private NowNext _nowNext=NowNext.Empty;
 private string _filter=string.Empty;
 private string _playerStatus="Select a channel";
 private string _nowPlaying="Nothing playing";
 /// <summary>
 /// Genre ids whose channels are already in _allChannels; selecting one again only re-filters.
 /// </summary>
 private readonly HashSet<string> _loadedGenres=new(StringComparer.Ordinal);
 public ObservableCollection<Category> Categories{get;} = [];
 /// <summary>
 /// Every known channel, narrowed into Channels by ApplyFilter; in network mode it grows as genres
 /// are fetched.
 /// </summary>
 private IReadOnlyList<MediaItem> _allChannels = [];
 private IReadOnlyList<MediaItem> _channels = [];
 public LiveTvViewModel(ProviderProfile provider,ICatalogRepository catalog,ISettingsStore settingsStore,MediaPlayerEngineSelector player,Func<MediaItem,Task<PlaybackSource>> resolveSource,Func<MediaItem,IReadOnlyList<MediaItem>,PlaybackSource,bool,Task> openPlayback,Func<bool> playbackAllowed,Action showActivation,IEpgService? epg = null,Func<CancellationToken,Task<IReadOnlyList<Category>>>? loadGenres=null,Func<string,CancellationToken,Task<IReadOnlyList<MediaItem>>>? loadGenreChannels=null)
 {
  _epg=epg; _provider=provider;_catalog=catalog;_settingsStore=settingsStore;_player=player;
  _resolveSource=resolveSource;
  _openPlayback=openPlayback;
  _playbackAllowed=playbackAllowed;
  _showActivation=showActivation;
  _loadGenres=loadGenres; _loadGenreChannels=loadGenreChannels;
  // Used by IsNetworkFetch, so the loader fields must already be assigned here.
  _lifetime=IsNetworkFetch ? new CancellationTokenSource() : null;
  CategoryAccess=new CategoryAccessCoordinator(provider.Id,catalog,settingsStore,CategoryAccessSavedAsync,CategoryUnlocked);
  PreviewPlayStopCommand=new AsyncRelayCommand(_=>TogglePreviewAsync(),_=>SelectedChannel is not null);
  OpenFullPlayerCommand=new AsyncRelayCommand(_=>OpenFullPlayerAsync(),_=>SelectedChannel is not null);
  ToggleFavoriteCommand=new AsyncRelayCommand(_=>ToggleFavoriteAsync(),_=>SelectedChannel is not null);
  // Loading is started without awaiting; the constructor returns before categories arrive.
  if(!IsNetworkFetch)
   _=LoadAsync();
  else
   _=LoadNetworkAsync();
 }
 public bool IsNetworkFetch=>_loadGenres is not null&&_loadGenreChannels is not null;
 public IReadOnlyList<MediaItem> Channels{get=>_channels;private set=>Set(ref _channels,value);}
 public Category? SelectedCategory{get=>_selectedCategory;set{
  // A refused category, such as a locked one, raises the change anyway so the bound list returns
  // to the previous selection.
  if(value is not null&&!CategoryAccess.TryOpen(value)){Raise(nameof(SelectedCategory));return;}
  if(!Set(ref _selectedCategory,value))return;
  // Ids starting with "__" are the built-in All, Favorites and Recent views and are never fetched
  // from the network.
  if(IsNetworkFetch&&value is not null&&!value.Id.StartsWith("__",StringComparison.Ordinal))StartGenreChannelLoad(value);else ApplyFilter();}}
 public MediaItem? SelectedChannel{get=>_selectedChannel;set{
  if(!Set(ref _selectedChannel,value))return;
  NowPlaying=value?.Name??"Nothing selected";
  ((AsyncRelayCommand)PreviewPlayStopCommand).RaiseCanExecuteChanged();
  ((AsyncRelayCommand)OpenFullPlayerCommand).RaiseCanExecuteChanged();
  ((AsyncRelayCommand)ToggleFavoriteCommand).RaiseCanExecuteChanged();
  // A null selection still clears the guide, but only a real channel starts a preview.
  _=LoadGuideAsync(value);
  if(value is not null)StartSelectedPreview(value);}}
 public NowNext Guide{get=>_nowNext;private set{if(!Set(ref _nowNext,value))return;
  Raise(nameof(EpgNowTitle));Raise(nameof(EpgNowTime));Raise(nameof(EpgNextLine));Raise(nameof(HasGuide));Raise(nameof(HasNext));Raise(nameof(EpgProgress));}}
 public bool HasGuide=>!_nowNext.IsEmpty;
 public bool HasNext=>_nowNext.Next is not null;
 /// <summary>
 /// With no current programme, shows the channel name when a next programme exists and a
 /// placeholder when neither exists.
 /// </summary>
 public string EpgNowTitle=>_nowNext.Now?.Title??(_nowNext.Next is null?"EPG programme details appear here when available.":SelectedChannel?.Name??"");
 public string EpgNowTime=>_nowNext.Now?.LocalTimeRange()??string.Empty;
 public string EpgNextLine=>_nowNext.Next is null?string.Empty:$"NEXT {_nowNext.Next.StartUtc.ToLocalTime():HH:mm}  {_nowNext.Next.Title}";
 /// <summary>
 /// ProgressAt gives a fraction, scaled here to a percentage; 0.25 becomes 25.
 /// </summary>
 public double EpgProgress=>(_nowNext.Now?.ProgressAt(DateTimeOffset.UtcNow)??0)*100d;
 private async Task LoadGuideAsync(MediaItem? channel)
 {
  // Drops any guide request for the previous channel before the guide is emptied.
  _epgCancellation?.Cancel(); _epgCancellation?.Dispose(); _epgCancellation=null;
  Guide=NowNext.Empty;
  if(_epg is null||channel is null)return;
  var cancellation=_epgCancellation=new CancellationTokenSource();
  try
  {
   var entries=await _epg.GetAsync(_provider,channel,cancellation.Token);
   if(cancellation.IsCancellationRequested)return;
   // The selection may have moved on while the request ran; a guide for another channel is
   // discarded.
   if(!ReferenceEquals(channel,SelectedChannel))return;
   Guide=EpgGuide.ResolveNowNext(entries,DateTimeOffset.UtcNow);
  }
  catch(OperationCanceledException){}
 }
 public string Filter{get=>_filter;set{if(Set(ref _filter,value))ApplyFilter();}}
 public bool IsCinemaLayout{get=>_isCinemaLayout;private set{if(Set(ref _isCinemaLayout,value))Raise(nameof(IsWeldaRoLayout));}}
 public bool IsWeldaRoLayout=>!IsCinemaLayout;
 public string PlayerStatus{get=>_playerStatus;private set=>Set(ref _playerStatus,value);}
 public string NowPlaying{get=>_nowPlaying;private set=>Set(ref _nowPlaying,value);}
 public object PreviewPlayerView => _player.View;
 public bool IsPreviewPlaying{get=>_isPreviewPlaying;private set{if(Set(ref _isPreviewPlaying,value))Raise(nameof(PreviewActionLabel));}}
 public string PreviewActionLabel => IsPreviewPlaying ? "■ Stop" : "▶ Play";
 public ICommand PreviewPlayStopCommand{get;}
 public ICommand OpenFullPlayerCommand{get;}
 public ICommand ToggleFavoriteCommand{get;}
 public CategoryAccessCoordinator CategoryAccess{get;}
 public event EventHandler? FullPlayerOpening;
 public void OnViewLoaded()
 {
  if(!_stateSubscribed)
  {
   _player.StateChanged+=PlayerStateChanged;
   _stateSubscribed=true;
  }
  IsPreviewPlaying=_player.IsPlaying;
  Raise(nameof(PreviewPlayerView));
  // Restarts a genre fetch that never completed, for example one cancelled by an earlier unload,
  // unless the view model is already disposed.
  if(IsNetworkFetch&&SelectedCategory is { Id:var id}&&!id.StartsWith("__",StringComparison.Ordinal)&&!_loadedGenres.Contains(id)&&!(_lifetime?.IsCancellationRequested??true))
   StartGenreChannelLoad(SelectedCategory);
 }
 public async Task OnViewUnloadedAsync()
 {
  // Also invalidates the running genre fetch through its version number.
  CancelGenreLoad();
  if(_stateSubscribed)
  {
   _player.StateChanged-=PlayerStateChanged;
   _stateSubscribed=false;
  }
  _previewCancellation?.Cancel();
  // During a hand-off the player keeps playing for the full player, and the flag is used up here.
  if(_handoffToFullPlayer)
  {
   _handoffToFullPlayer=false;
   return;
  }
  // Stop failures are ignored so the unload finishes and the flag below is still cleared.
  try{await _player.StopAsync();}catch{}
  IsPreviewPlaying=false;
 }
 public async Task DisposeAsync()
 {
  // Cancelling first prevents any genre fetch from reporting or restarting while the view unloads.
  _lifetime?.Cancel();
  await OnViewUnloadedAsync();
  _lifetime?.Dispose();
 }
 private async Task LoadAsync()
 {
  var categories=await _catalog.GetCategoriesAsync(_provider.Id,MediaKind.Live);
  var settings=await _settingsStore.LoadAsync();
  IsCinemaLayout=settings.ApplicationLayout==ApplicationLayout.Cinema;
  // Adult categories are hidden only when parental control and the hide option are both on.
  var restrictedCategoryIds=settings.ParentalControlEnabled&&settings.HideAdultCategories
   ? categories.Where(category=>Core.Security.ParentalControl.IsRestrictedCategory(category.Name)).Select(category=>category.Id).ToHashSet(StringComparer.Ordinal)
   : new HashSet<string>();
  var hiddenCategoryIds=categories.Where(category=>category.IsHidden).Select(category=>category.Id).ToHashSet(StringComparer.Ordinal);
  // The built-in views go first, so FirstOrDefault below selects "All channels".
  Categories.Add(new Category("__all","All channels",MediaKind.Live,false,false,0));
  Categories.Add(new Category("__favorites","Favorites",MediaKind.Live,false,false,0));
  Categories.Add(new Category("__recent","Recently viewed",MediaKind.Live,false,false,0));
  foreach(var category in categories.Where(category=>!category.IsHidden&&!restrictedCategoryIds.Contains(category.Id)))Categories.Add(category);
  var loadedItems=await _catalog.GetItemsAsync(_provider.Id,MediaKind.Live);
  _allChannels=loadedItems;
  // Channels are filtered only when a category is hidden or restricted; otherwise the loaded list
  // is used as it is.
  if(restrictedCategoryIds.Count>0||hiddenCategoryIds.Count>0)
   _allChannels=loadedItems.Where(channel=>!restrictedCategoryIds.Contains(channel.CategoryId)&&!hiddenCategoryIds.Contains(channel.CategoryId)).ToArray();
  SelectedCategory=Categories.FirstOrDefault();
 }
 private async Task LoadNetworkAsync()
 {
  var settings=await _settingsStore.LoadAsync();
  IsCinemaLayout=settings.ApplicationLayout==ApplicationLayout.Cinema;
  Categories.Add(new Category("__all","Loaded this session",MediaKind.Live,false,false,0));
  Categories.Add(new Category("__favorites","Favorites",MediaKind.Live,false,false,0));
  Categories.Add(new Category("__recent","Recently viewed",MediaKind.Live,false,false,0));
  PlayerStatus="Loading genres…";
  try
  {
   // The lifetime token cancels the genre fetch if the view model is disposed first.
   var loadedGenres=await _loadGenres!(_lifetime!.Token);
   var restricted=settings.ParentalControlEnabled&&settings.HideAdultCategories
    ? loadedGenres.Where(genre=>Core.Security.ParentalControl.IsRestrictedCategory(genre.Name)).Select(genre=>genre.Id).ToHashSet(StringComparer.Ordinal)
    : new HashSet<string>();
   foreach(var genre in loadedGenres.Where(genre=>!genre.IsHidden&&!restricted.Contains(genre.Id)))Categories.Add(genre);
   var first=Categories.FirstOrDefault(genre=>!genre.Id.StartsWith("__",StringComparison.Ordinal));
   // With no real genres, the built-in "Loaded this session" view is selected so the screen still
   // has a category.
   if(first is null){PlayerStatus="The provider returned no visible genres for Live TV.";SelectedCategory=Categories.FirstOrDefault();return;}
   PlayerStatus=$"{loadedGenres.Count:N0} genres available. Loading {first.Name}…";
   SelectedCategory=first;
  }
  catch(OperationCanceledException) when(_lifetime!.IsCancellationRequested){}
  catch(Exception error){PlayerStatus="Genres unavailable: "+error.Message;}
 }
 private void StartGenreChannelLoad(Category genre)
 {
  if(_loadGenreChannels is null)return;
  CancelGenreLoad();
  // A genre fetched earlier is served from _allChannels without a network call.
  if(_loadedGenres.Contains(genre.Id)){ApplyFilter();return;}
  // Linked to _lifetime so either this selection's cancel or disposal stops the fetch.
  var cancellation=CancellationTokenSource.CreateLinkedTokenSource(_lifetime!.Token);
  _genreLoad=cancellation;var version=Interlocked.Increment(ref _genreLoadVersion);
  PlayerStatus="Fetching "+genre.Name+"…";
  _=LoadGenreChannelsAsync(genre,version,cancellation.Token);
 }
 private async Task LoadGenreChannelsAsync(Category genre,int version,CancellationToken cancellationToken)
 {
  if(_loadGenreChannels is null)return;
  try
  {
   var loaded=await _loadGenreChannels(genre.Id,cancellationToken);
   // Results are dropped if cancelled, superseded by a newer fetch, or the user has left this
   // genre.
   if(cancellationToken.IsCancellationRequested||version!=_genreLoadVersion||SelectedCategory?.Id!=genre.Id)return;
   // Replaces the genre's old channels rather than appending; with 10 channels from other genres
   // and 5 loaded, the list ends with 15.
   _allChannels=_allChannels.Where(channel=>channel.CategoryId!=genre.Id).Concat(loaded).ToArray();
   _loadedGenres.Add(genre.Id);ApplyFilter();PlayerStatus=$"{loaded.Count:N0} channels in {genre.Name}";
  }
  catch(OperationCanceledException){}
  catch(Exception error) when(version==_genreLoadVersion&&!(_lifetime?.IsCancellationRequested??true)){PlayerStatus=genre.Name+" could not be loaded: "+error.Message;}
 }
 /// <summary>
 /// Raising the version invalidates a fetch even if its loader ignores the token.
 /// </summary>
 private void CancelGenreLoad(){Interlocked.Increment(ref _genreLoadVersion);_genreLoad?.Cancel();_genreLoad?.Dispose();_genreLoad=null;}
 private async Task CategoryAccessSavedAsync(Category updated)
 {
  // IndexOf receives null when no category matches, which yields -1 and skips the list update.
  var index=Categories.IndexOf(Categories.FirstOrDefault(category=>category.Id==updated.Id&&category.Kind==updated.Kind)!);
  if(index>=0)
  {
   if(updated.IsHidden)
   {
    // The selection moves to All before removal, so the selected category never points at a
    // removed entry.
    if(SelectedCategory?.Id==updated.Id)SelectedCategory=Categories.FirstOrDefault(category=>category.Id=="__all");
    Categories.RemoveAt(index);
    _allChannels=_allChannels.Where(channel=>channel.CategoryId!=updated.Id).ToArray();
    ApplyFilter();
   }
   else
   {
    Categories[index]=updated;
    // A category locked while open is left; otherwise only the filter is refreshed to reflect the
    // new lock state.
    if(updated.IsLocked&&SelectedCategory?.Id==updated.Id)SelectedCategory=Categories.FirstOrDefault(category=>category.Id=="__all");
    else ApplyFilter();
   }
  }
  // A preview from a category that became hidden or locked is stopped and deselected.
  if((updated.IsHidden||updated.IsLocked)&&SelectedChannel?.CategoryId==updated.Id)
  {
   _previewCancellation?.Cancel();
   try{await _player.StopAsync();}catch{}
   SelectedChannel=null;IsPreviewPlaying=false;
  }
  PlayerStatus=updated.IsHidden?updated.Name+" is hidden.":updated.IsLocked?updated.Name+" is locked.":updated.Name+" is visible.";
 }
 private void CategoryUnlocked(Category category)
 {
  // Prefers the instance held in Categories so the selection matches an item in the bound list.
  SelectedCategory=Categories.FirstOrDefault(item=>item.Id==category.Id)??category;
 }
 private void ApplyFilter()
 {
  // Locked categories are left out of the built-in views; a locked real category can only be
  // selected after CategoryAccess opens it.
  var lockedCategoryIds=Categories.Where(category=>category.IsLocked).Select(category=>category.Id).ToHashSet(StringComparer.Ordinal);
  IEnumerable<MediaItem> items=_allChannels.Where(item=>SelectedCategory?.Id switch
  {"__all"or null=>!lockedCategoryIds.Contains(item.CategoryId),"__favorites"=>item.IsFavorite&&!lockedCategoryIds.Contains(item.CategoryId),"__recent"=>item.LastViewedAtUtc.HasValue&&!lockedCategoryIds.Contains(item.CategoryId),_=>item.CategoryId==SelectedCategory!.Id});
  // Recent shows the newest viewing first.
  if(SelectedCategory?.Id=="__recent")items=items.OrderByDescending(item=>item.LastViewedAtUtc);
  if(!string.IsNullOrWhiteSpace(Filter))
  {
   var term=Filter.Trim();
   // Matches the trimmed search term against the name or summary, ignoring case under the current
   // culture.
   items=items.Where(item=>item.Name.Contains(term,StringComparison.CurrentCultureIgnoreCase)||(item.Summary?.Contains(term,StringComparison.CurrentCultureIgnoreCase)??false));
  }
  Channels=items.ToArray();
 }
 private void StartSelectedPreview(MediaItem channel)
 {
  // Cancels the previous preview before a new token and version are taken.
  _previewCancellation?.Cancel();
  _previewCancellation?.Dispose();
  _previewCancellation=new CancellationTokenSource();
  var version=Interlocked.Increment(ref _previewVersion);
  _previewSourceTask=ResolveAndStartPreviewAsync(channel,version,_previewCancellation.Token);
 }
 private async Task<PlaybackSource?> ResolveAndStartPreviewAsync(MediaItem channel,int version,CancellationToken cancellationToken)
 {
  // Without playback rights the activation prompt is shown and no stream is resolved.
  if(!_playbackAllowed())
  {
   _showActivation();
   return null;
  }
  try
  {
   PlayerStatus="Resolving channel…";
   var settings=await _settingsStore.LoadAsync(cancellationToken);
   await _player.SelectAsync(settings,cancellationToken);
   Raise(nameof(PreviewPlayerView));
   var source=await _resolveSource(channel);
   cancellationToken.ThrowIfCancellationRequested();
   // A newer preview started while resolving, so this one gives way silently.
   if(version!=_previewVersion)return null;
   if(source is null){PlayerStatus="This channel has no playable stream.";return null;}
   _previewSource=source;_previewChannelId=channel.Id;
   PlayerStatus="Opening preview…";
   // Previews always play muted.
   await _player.PlayAsync(source.Uri,muted:true,cancellationToken);
   var viewedAt=DateTimeOffset.UtcNow;
   await _catalog.SetRecentlyViewedAsync(_provider.Id,channel.Id,channel.Kind,viewedAt,cancellationToken);
   var viewed=channel with{LastViewedAtUtc=viewedAt};
   // Updates the viewing time in both the full list and the visible list, so Recent ordering
   // reflects this view without a reload.
   _allChannels=_allChannels.Select(item=>item.Id==viewed.Id?viewed:item).ToArray();
   var visible=Channels.ToArray();
   var index=Array.FindIndex(visible,item=>item.Id==viewed.Id);
   if(index>=0){visible[index]=viewed;Channels=visible;}
   // A newer selection or a stop cancels this preview while the write runs; the selection, guide
   // and playing flag then stay theirs.
   cancellationToken.ThrowIfCancellationRequested();
   // Writes the field directly because the setter would start another preview for the same
   // channel.
   _selectedChannel=viewed;Raise(nameof(SelectedChannel));NowPlaying=viewed.Name;
   _ = LoadGuideAsync(viewed);
   IsPreviewPlaying=true;
   return source;
  }
  catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){return null;}
  catch(Exception error)
  {
   // Only the current preview may report a failure or clear the playing flag.
   if(version==_previewVersion){IsPreviewPlaying=false;PlayerStatus="Preview failed: "+error.Message;}
   return null;
  }
 }
 private async Task TogglePreviewAsync()
 {
  if(SelectedChannel is null)return;
  if(IsPreviewPlaying)
  {
   // Cancels a preview still resolving so it cannot start after the stop.
   _previewCancellation?.Cancel();
   await _player.StopAsync();
   IsPreviewPlaying=false;PlayerStatus="Preview stopped";
  }
  else StartSelectedPreview(SelectedChannel);
 }
 private async Task OpenFullPlayerAsync()
 {
  if(SelectedChannel is null)return;
  if(!_playbackAllowed())
  {
   _showActivation();
   return;
  }
  // A source from a different channel is never reused; otherwise it waits for the pending preview
  // to finish.
  var source=_previewChannelId==SelectedChannel.Id ? _previewSource : null;
  if(source is null&&_previewSourceTask is not null)source=await _previewSourceTask;
  // Playback continues only if the player is still running the same channel's preview.
  var continuePlayback=source is not null&&_previewChannelId==SelectedChannel.Id&&_player.IsPlaying;
  // Set before the opening event, since navigating to the full player can unload this view.
  _handoffToFullPlayer=true;
  PlayerStatus=continuePlayback ? "Opening full player…" : "Starting full player…";
  FullPlayerOpening?.Invoke(this,EventArgs.Empty);
  // If opening fails, the flag is cleared so a later unload stops the preview normally.
  try{await _openPlayback(SelectedChannel,Channels,source!,continuePlayback);}
  catch{_handoffToFullPlayer=false;throw;}
 }
 private void PlayerStateChanged(object? sender,PlayerStateChangedEventArgs args)
  =>System.Windows.Application.Current.Dispatcher.BeginInvoke(()=>
  {
   PlayerStatus=args.Error??args.State;
   // "Playing" sets the flag; any error or a stopped, ended or error state clears it, and other
   // states leave it unchanged.
   if(args.State.Equals("Playing",StringComparison.OrdinalIgnoreCase))IsPreviewPlaying=true;
   else if(args.Error is not null||args.State is "Stopped"or"Ended"or"Error")IsPreviewPlaying=false;
  });
 private async Task ToggleFavoriteAsync()
 {
  if(SelectedChannel is null)return;
  var updated=SelectedChannel with{IsFavorite=!SelectedChannel.IsFavorite};
  await _catalog.SetFavoriteAsync(_provider.Id,updated.Id,updated.IsFavorite);
  // A channel no longer in _allChannels is saved but not redisplayed.
  var index=_allChannels.ToList().FindIndex(item=>item.Id==updated.Id);
  if(index<0)return;
  var copy=_allChannels.ToArray();copy[index]=updated;_allChannels=copy;
  // The field is written directly so the favourite change does not restart the preview or reload
  // the guide.
  _selectedChannel=updated;Raise(nameof(SelectedChannel));ApplyFilter();
 }
}
