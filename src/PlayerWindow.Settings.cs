/*
 * Builds the settings page, applies colour themes, switches spectrum display modes and records
 * where local playlist playback stopped. RememberLocalPlayback copies the audio engine's file
 * checkpoint into the playing playlist's per-track positions and its paused flag, and returns
 * whether anything changed. CheckpointLocalPlayback throttles that call and StopPlayback calls it
 * before stopping. BuildSettings rebuilds every settings control from scratch; each control writes
 * straight into P and usually schedules a save with SaveSoon. Every mode change goes through
 * SetSpectrumMode, which keeps the three mode combos, all spectrum visuals, the circular logo and
 * the tooltips in step.
 */
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using WPoint = System.Windows.Point;
using WRect = System.Windows.Rect;
using WSize = System.Windows.Size;
using WBrushes = System.Windows.Media.Brushes;
using WColor = System.Windows.Media.Color;
using WColors = System.Windows.Media.Colors;
namespace Weldebex.Radio{public partial class PlayerWindow:Window,IComponentConnector,IStyleConnector{bool RememberLocalPlayback(){var playlist=playingPlaylist;if(playlist!=null&&localPath is{} path&&playlist.Tracks.Contains(path,LocalPlaylist.PathComparer)&&audio.FileCheckpoint(path) is{} checkpoint){var paused=checkpoint.State==PlayState.Paused;var pausedChanged=playlist.ResumePaused!=paused;playlist.ResumePaused=paused;if(checkpoint.State==PlayState.Finished||checkpoint.Position<=0)return playlist.PlaybackPositions.Remove(path)|pausedChanged;if(playlist.PlaybackPositions.GetValueOrDefault(path)==checkpoint.Position)return pausedChanged;playlist.PlaybackPositions[path]=checkpoint.Position;return true;}return false;}
/// <summary>
/// Skips the checkpoint when the state equals lastAudio.State and less than 5000 ms have passed, so
/// a state change is recorded at once. With Playing both times, a call 3000 ms later is skipped and
/// one 5200 ms later records. A save is scheduled only when something changed.
/// </summary>
void CheckpointLocalPlayback(PlayState state){if(playingPlaylist==null)return;var now=Environment.TickCount64;if(lastAudio.State==state&&now-lastPlaybackCheckpoint<5000)return;lastPlaybackCheckpoint=now;if(RememberLocalPlayback())SaveSoon();}
/// <summary>
/// Records the position before audio.Stop runs, then forces ResumePaused to true so the playlist is
/// marked to come back paused.
/// </summary>
void StopPlayback(){RememberLocalPlayback();if(playingPlaylist is{} playlist){playlist.ResumePaused=true;SaveSoon();}audio.Stop();Tick(true);}
void ClearLocalSelection(){localPath=null;playingPlaylist=null;P.ResumePlaylist=false;}
/// <summary>
/// Replays the playlist's current track index when a playlist is playing, otherwise the selected
/// station. The output-device handler uses this so a new device takes effect.
/// </summary>
void RestartCurrent(){if(playingPlaylist is{} playlist)PlayLocalAt(playlist.TrackIndex,1,playlist,false);else if(selected!=null)Play(selected);}
/// <summary>
/// Unknown theme names fall to the default green. A Custom Accent that fails to parse gets RGB
/// 57,255,20, the same colour as "#39FF14". A background key missing from Backgrounds yields a
/// default tuple with a null key, which is handled like "Follow Accent". The palette is black for
/// the Black background, or when following the accent with the Pure Black theme.
/// </summary>
void ApplyTheme(){Color accent=P.Theme switch{"Emerald Green"=>ParseColor("#00E676"),"Electric Blue"=>ParseColor("#41C8FF"),"Cyber Purple"=>ParseColor("#C49AFF"),"Amber Gold"=>ParseColor("#FFCB63"),"Pure Black"=>ParseColor("#DEEFE4"),"Neon Red"=>ParseColor("#FF304F"),"Custom Accent"=>ParseColor(P.Accent),_=>ParseColor("#39FF14"),}??Color.FromRgb(57,255,20);var(key,_,_,surface)=Backgrounds.FirstOrDefault(entry=>entry.Key==P.BackgroundTheme);var useAccent=key==null||key=="Follow Accent";var black=key=="Black"||useAccent&&P.Theme=="Pure Black";
// Null leaves the background to the palette. An unparsable custom background falls back to RGB
// 18,19,24.
var background=key switch{"White"=>(Color?)Colors.White,"Custom Background"=>ParseColor(P.CustomBackground)??Color.FromRgb(18,19,24),_=>null,};
// When following the accent, the accent also serves as the surface colour. The resulting brush
// goes to the main spectrum and the mini spectrum, and to the fullscreen spectrum only while
// fullscreen is on.
var accentBrush=palette.Apply(accent,useAccent?accent:surface,black,background);spectrum.SetAccent(accentBrush);mini.SetAccent(accentBrush);if(full&&FullHost.Content is Grid grid)grid.Children.OfType<Spectrum>().FirstOrDefault()?.SetAccent(accentBrush);}
/// <summary>
/// All colours, texts and the tooltip depend only on P.TubeEnabled, so calling this again after
/// toggling refreshes the whole control.
/// </summary>
void UpdateTubeLamp(){Lamp.Lit=P.TubeEnabled;TubeTitle.Text=T("Buizenwarmte","Tube warmth");TubeTitle.Foreground=P.TubeEnabled?WBrushes.White:Surface("Text");TubeStatus.Text=P.TubeEnabled?T("Aan","On"):T("Uit","Off");TubeStatus.Foreground=P.TubeEnabled?new SolidColorBrush(Color.FromRgb(255,183,91)):Muted;TubeButton.Background=P.TubeEnabled?new SolidColorBrush(Color.FromRgb(47,29,17)):Surface("Panel");TubeButton.BorderBrush=P.TubeEnabled?new SolidColorBrush(Color.FromRgb(172,110,45)):Line;Tip(TubeButton,TubeTitle.Text+" · "+TubeStatus.Text);}
/// <summary>
/// Accepts only "#RRGGBB". For "#41C8FF", value is 0x41C8FF and the byte casts keep the low 8 bits
/// of each shift, giving R 0x41, G 0xC8, B 0xFF. Any other length or a missing '#' gives null.
/// </summary>
static Color? ParseColor(string hex)=>hex.Length==7&&hex[0]=='#'&&int.TryParse(hex.AsSpan(1),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out var value)?Color.FromRgb((byte)(value>>16),(byte)(value>>8),(byte)value):null;
ComboBox ModeSelector(){var modes=Combo(store.English?ModeEn:ModeNl,ModeIndex);
// The handler calls SetSpectrumMode only when the chosen mode differs from P.Mode. This stops a
// loop when SetSpectrumMode changes the other combos' SelectedIndex.
modes.SelectionChanged+=(_,_)=>{if(modes.SelectedIndex>=0&&Spectrum.Modes[modes.SelectedIndex]!=P.Mode)SetSpectrumMode(modes.SelectedIndex);};return modes;
}
/// <summary>
/// A mode missing from Spectrum.Modes gives -1, which is clamped to 0.
/// </summary>
int ModeIndex=>Math.Max(0,Array.IndexOf(Spectrum.Modes,P.Mode));
/// <summary>
/// A click or Enter/Space advances the mode and wraps around, so with N modes index N-1 goes to 0.
/// The click focuses the visual first so later key presses reach it.
/// </summary>
void ConfigureSpectrumInput(Spectrum visual){visual.Cursor=Cursors.Hand;visual.Focusable=true;visual.MouseLeftButtonUp+=(_,e)=>{visual.Focus();SetSpectrumMode((ModeIndex+1)%Spectrum.Modes.Length);e.Handled=true;};visual.KeyDown+=(_,e)=>{if(e.Key is Key.Enter or Key.Space){SetSpectrumMode((ModeIndex+1)%Spectrum.Modes.Length);e.Handled=true;}};}
/// <summary>
/// The tooltip shows the current mode name plus a hint. It is applied to the main spectrum, the
/// mini spectrum and, if present, the fullscreen spectrum.
/// </summary>
void UpdateSpectrumTips(){var names=store.English?ModeEn:ModeNl;var tip=names[ModeIndex]+" · "+T("Klik voor de volgende weergave","Click for the next display");Tip(spectrum,tip);Tip(mini,tip);if(FullHost.Content is Grid grid&&grid.Children.OfType<Spectrum>().FirstOrDefault() is{} full)Tip(full,tip);}
/// <summary>
/// The circular logo is visible only in "Circular" mode with no local file selected. Mode combos
/// that are still null or already at the index are skipped.
/// </summary>
void SetSpectrumMode(int index){P.Mode=Spectrum.Modes[index];CircularLogo.Visibility=localPath==null&&P.Mode=="Circular"?Visibility.Visible:Visibility.Collapsed;foreach(var modes in new[]{nowModes,settingsModes,fullscreenModes})if(modes!=null&&modes.SelectedIndex!=index)modes.SelectedIndex=index;
// Fullscreen images copy CircularLogo's visibility instead of recomputing it.
spectrum.InvalidateVisual();mini.InvalidateVisual();if(FullHost.Content is Grid fullGrid)foreach(UIElement child in fullGrid.Children){if(child is Spectrum visual)visual.InvalidateVisual();else if(child is Image logo)logo.Visibility=CircularLogo.Visibility;}UpdateSpectrumTips();SaveSoon();}
/// <summary>
/// nowModes is reassigned to the new combo so SetSpectrumMode keeps syncing the one on screen.
/// </summary>
void BuildNowControls(){NowControls.Children.Clear();NowControls.Children.Add(nowModes=ModeSelector());NowControls.Children.Add(ButtonFor(T("Spectrum beeldvullend","Fullscreen spectrum"),ToggleFull));
NowControls.Children.Add(ButtonFor(T("Stop","Stop"),StopPlayback));NowControls.Children.Add(ButtonFor(T("Slaaptimer","Sleep timer"),ConfigureSleep));NowControls.Children.Add(ButtonFor(T("Radioalarm","Radio alarm"),ConfigureAlarm));CircularLogo.Visibility=localPath==null&&P.Mode=="Circular"?Visibility.Visible:Visibility.Collapsed;}
/// <summary>
/// Section appends each bordered panel to SettingsContent, so the order of the Section calls is the
/// order shown. A failed autostart change calls this method again.
/// </summary>
void BuildSettings(){SettingsContent.Children.Clear();
// The language is saved at once with store.Save rather than SaveSoon. Localize and ShowPage then
// redraw the current page in the new language.
var general=Section(T("Algemeen","General"));var language=Combo(new[]{"Nederlands","English"},store.English?1:0);language.SelectionChanged+=(_,_)=>{if(language.SelectedIndex<0)return;P.Language=language.SelectedIndex==1?"en":"nl";store.Save();Localize();ShowPage(page,false);};AddSetting(general,T("Taal","Language"),language);
var theme=Combo(Themes.Select(name=>name=="Neon Red"?T("Neon rood","Neon Red"):name),Math.Max(0,Array.IndexOf(Themes,P.Theme)));theme.SelectionChanged+=(_,_)=>{if(theme.SelectedIndex<0)return;P.Theme=Themes[theme.SelectedIndex];ApplyTheme();SaveSoon();};AddSetting(general,T("Thema","Theme"),theme);
// Treats the last Themes entry as the custom theme. Picking a colour selects that entry, whose
// SelectionChanged handler runs ApplyTheme. If it is already selected, ApplyTheme is called
// directly.
var customAccent=T("Eigen accentkleur","Custom accent colour");AddSetting(general,customAccent,BuildColourPicker(ParseColor(P.Accent)??WColors.LimeGreen,"Accent",customAccent,theme,Themes.Length-1,color=>{P.Accent=ColorHex(color);if(theme.SelectedIndex!=Themes.Length-1)theme.SelectedIndex=Themes.Length-1;else ApplyTheme();SaveSoon();}));
// A stored key missing from Backgrounds gives -1 from FindIndex, which is clamped to the first
// entry.
var background=Combo(Backgrounds.Select(entry=>T(entry.Nl,entry.En)),Math.Max(0,Array.FindIndex(Backgrounds,entry=>entry.Key==P.BackgroundTheme)));background.Name="BackgroundTheme";background.SelectionChanged+=(_,_)=>{if(background.SelectedIndex<0)return;P.BackgroundTheme=Backgrounds[background.SelectedIndex].Key;ApplyTheme();SaveSoon();};AddSetting(general,T("Achtergrond","Background"),background);
// Same pattern as the accent picker, with the last Backgrounds entry and the RGB 18,19,24 fallback
// that ApplyTheme also uses.
var customBackground=T("Eigen achtergrondkleur","Custom background colour");AddSetting(general,customBackground,BuildColourPicker(ParseColor(P.CustomBackground)??WColor.FromRgb(18,19,24),"Background",customBackground,background,Backgrounds.Length-1,color=>{P.CustomBackground=ColorHex(color);if(background.SelectedIndex!=Backgrounds.Length-1)background.SelectedIndex=Backgrounds.Length-1;else ApplyTheme();SaveSoon();}));
general.Children.Add(ButtonFor(T("Windows-standaardapps openen","Open Windows default apps"),()=>{try{
// The ms-settings URI needs UseShellExecute so Windows resolves it. A Win32Exception is only
// logged.
Process.Start(new ProcessStartInfo("ms-settings:defaultapps"){UseShellExecute=true});}catch(Win32Exception ex){Log.Write(ex);}}));
general.Children.Add(Check(T("Bij openen de laatste zender of afspeellijst hervatten","Resume the last station or playlist on launch"),P.PlayLastStationOnStartup,value=>P.PlayLastStationOnStartup=value));general.Children.Add(Check(T("Compacte zendertegels","Compact station tiles"),P.CompactTiles,value=>P.CompactTiles=value));
// Always-on-top takes effect only while the compact player is shown. Autostart writes a Run value
// of the quoted process path plus "--autostart". Unchecking deletes it without failing if it is
// absent. On any error, BuildSettings runs again so the checkbox re-reads the registry through
// StartupEnabled.
general.Children.Add(Check(T("Stationslogo’s online ophalen","Fetch station logos online"),P.NetworkArtwork,value=>{P.NetworkArtwork=value;UpdateArt();}));general.Children.Add(Check(T("Compacte speler altijd bovenaan","Keep compact player on top"),P.AlwaysOnTop,value=>{P.AlwaysOnTop=value;Topmost=compact&&value;}));general.Children.Add(Check(T("Starten met Windows","Start with Windows"),StartupEnabled(),value=>{try{using var key=Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");if(value)key!.SetValue(StartupEntryName,'"'+Environment.ProcessPath+"\" --autostart");else key!.DeleteValue(StartupEntryName,false);}catch(Exception ex){Log.Write(ex);MessageBox.Show(this,T("Autostart kon niet worden gewijzigd.","Startup could not be changed."),"Weldebex (Audio)station");BuildSettings();}}));
// Index 0 is the Windows default, stored as an empty DeviceId, and device i is output[i-1]. An
// unknown DeviceId gives -1+1, which selects the default. Active playback restarts on the new
// device.
var audio=Section(T("Geluid","Audio"));var output=RadioEngine.Outputs();var device=Combo(new[]{T("Windows-standaard","Windows default")}.Concat(output.Select(d=>d.Name)),output.FindIndex(d=>d.Id==P.DeviceId)+1);device.SelectionChanged+=(_,_)=>{if(device.SelectedIndex<0)return;P.DeviceId=device.SelectedIndex==0?"":output[device.SelectedIndex-1].Id;if(selected!=null&&PlaybackActive())RestartCurrent();SaveSoon();};AddSetting(audio,T("Audio-uitvoer","Audio output"),device);AddSetting(audio,T("Balans","Stereo balance"),Number(-1,1,P.Balance,.05,v=>{P.Balance=(float)v;ApplySound();}));AddSetting(audio,T("Netwerkbuffer (ms)","Network buffer (ms)"),Number(1500,15000,P.Buffer,500,v=>P.Buffer=(int)v));
// Any stored frame rate other than 30 shows as 60 FPS.
var viz=Section(T("Visualisatie","Visualizer"));AddSetting(viz,T("Weergave","Display"),settingsModes=ModeSelector());int[]bandCounts=[16,32,64,128,256];var bands=Combo(bandCounts.Select(x=>x.ToString()),Array.IndexOf(bandCounts,P.Bands));bands.SelectionChanged+=(_,_)=>{if(bands.SelectedIndex>=0){P.Bands=bandCounts[bands.SelectedIndex];SaveSoon();}};AddSetting(viz,T("Frequentiebanden","Frequency bands"),bands);var fps=Combo(new[]{"30 FPS","60 FPS"},P.Fps==30?0:1);fps.SelectionChanged+=(_,_)=>{if(fps.SelectedIndex>=0){P.Fps=fps.SelectedIndex==0?30:60;SaveSoon();}};AddSetting(viz,T("Beeldsnelheid","Frame rate"),fps);
AddSetting(viz,T("Gevoeligheid","Sensitivity"),Number(.3,2.5,P.Sensitivity,.05,v=>P.Sensitivity=v));AddSetting(viz,T("Vloeiendheid","Smoothing"),Number(0,.95,P.Smoothing,.05,v=>P.Smoothing=v));AddSetting(viz,T("Gloed","Glow"),Number(0,1,P.Glow,.05,v=>P.Glow=v));AddSetting(viz,T("Piekdaling","Peak decay"),Number(.05,1,P.Falloff,.05,v=>P.Falloff=v));
var library=Section(T("Catalogus en back-up","Directory and backup"));
var actions=new WrapPanel();actions.Children.Add(ButtonFor(T("Catalogus bijwerken","Refresh directory"),()=>Refresh(true)));
// After RestoreDefaults, stations is reloaded from the store so the list reflects the restored
// entries.
actions.Children.Add(ButtonFor(T("Standaardzenders herstellen","Restore bundled stations"),()=>{if(MessageBox.Show(this,T("Verwijderde standaardzenders herstellen en bewerkingen aan die zenders terugzetten?","Restore hidden directory stations and reset edits made to them?"),"Weldebex (Audio)station",MessageBoxButton.YesNo)==MessageBoxResult.Yes){store.RestoreDefaults();stations=store.All();}}));
// Backup(false) exports the settings and Backup(true) imports them.
actions.Children.Add(ButtonFor(T("Instellingen exporteren","Export settings"),()=>Backup(false)));actions.Children.Add(ButtonFor(T("Instellingen importeren","Import settings"),()=>Backup(true)));library.Children.Add(actions);}
/// <summary>
/// Paused counts as active, so a device change restarts paused playback too.
/// </summary>
bool PlaybackActive()=>audio.Status.State is PlayState.Connecting or PlayState.Buffering or PlayState.Playing or PlayState.Paused;
/// <summary>
/// Reads the same HKCU Run value that the checkbox writes; a null result means autostart is off.
/// </summary>
static bool StartupEnabled()=>Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run",StartupEntryName,null)!=null;
StackPanel Section(string name){var panel=new StackPanel();var heading=Label(name,19,AccentText);heading.FontWeight=FontWeights.SemiBold;heading.Margin=new Thickness(0,0,0,10);panel.Children.Add(heading);SettingsContent.Children.Add(new Border{Child=panel,Background=Surface("Panel"),CornerRadius=new CornerRadius(12),Padding=new Thickness(15),Margin=new Thickness(0,0,0,11)});return panel;}
/// <summary>
/// The label is docked left at 185 pixels and wraps, and the control fills the rest of the row up
/// to 530 pixels. The label text also becomes the control's tooltip.
/// </summary>
static void AddSetting(Panel section,string label,FrameworkElement control){var row=new DockPanel{LastChildFill=true,Margin=new Thickness(0,0,0,4),MaxWidth=530,HorizontalAlignment=HorizontalAlignment.Stretch};var text=Label(label,14);text.Width=185;text.TextWrapping=TextWrapping.Wrap;DockPanel.SetDock(text,Dock.Left);row.Children.Add(text);row.Children.Add(control);Tip(control,label);section.Children.Add(row);}
/// <summary>
/// IsChecked is set before the handlers are attached, so building the box does not trigger an
/// update or a save.
/// </summary>
CheckBox Check(string text,bool value,Action<bool>update){var box=new CheckBox{Content=text,IsChecked=value};box.Checked+=(_,_)=>{update(true);SaveSoon();};box.Unchecked+=(_,_)=>{update(false);SaveSoon();};return box;}
/// <summary>
/// The handler is attached after Value is set, so building the slider does not trigger it. Every
/// later value change, including each step of a drag, calls update and SaveSoon.
/// </summary>
Slider Number(double min,double max,double value,double step,Action<double>update){var slider=new Slider{Minimum=min,Maximum=max,Value=value,SmallChange=step,TickFrequency=step,AutoToolTipPlacement=System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft,AutoToolTipPrecision=2};slider.ValueChanged+=(_,_)=>{update(slider.Value);SaveSoon();};return slider;}
}// PlayerWindow
}// Weldebex.Radio
