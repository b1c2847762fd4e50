/*
 * Supplies the lookup tables and per-control state objects behind the player window's settings,
 * playlist, equalizer and station-editor UI. Each small state class holds the controls it was
 * wired to and acts as the target of their event handlers. Most handlers write into the owner's
 * preferences `P`, apply the sound and schedule a save. Two boolean flags, `synchronizing` and
 * `loadingPreset`, stop handlers that set control values from re-running the full update when
 * those controls raise their own change events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using GiveFeedbackEventArgs = System.Windows.GiveFeedbackEventArgs;
namespace Weldebex.Radio;
public partial class PlayerWindow : Window
{
    private static readonly string[] Themes = ["Neon Green", "Emerald Green", "Electric Blue", "Cyber Purple", "Amber Gold", "Pure Black", "Neon Red", "Custom Accent"];
    /// <summary>
    /// Key is the value matched against P.BackgroundTheme by IsCurrentBackground; Nl and En are the
    /// Dutch and English labels for the same entry.
    /// </summary>
    private static readonly (string Key, string Nl, string En, MediaColor Surface)[] Backgrounds =
    [
        ("Follow Accent", "Volgt accent", "Follow accent", Colors.Black),
        ("Forest", "Donkergroen", "Dark green", MediaColor.FromRgb(57, 255, 20)),
        ("Wine", "Donkerrood", "Dark red", MediaColor.FromRgb(255, 48, 79)),
        ("Navy", "Donkerblauw", "Dark blue", MediaColor.FromRgb(65, 124, 255)),
        ("Plum", "Donkerpaars", "Dark purple", MediaColor.FromRgb(184, 92, 255)),
        ("Amber", "Donkeramber", "Dark amber", MediaColor.FromRgb(255, 178, 66)),
        ("Black", "Zwart", "Black", Colors.Black),
        ("White", "Wit", "White", Colors.White),
        ("Custom Background", "Eigen achtergrond", "Custom background", Colors.Black)
    ];
    /// <summary>
    /// ModeNl and ModeEn are parallel, with 11 entries each, so index i names the same visual mode
    /// in both languages.
    /// </summary>
    private static readonly string[] ModeNl = ["Klassiek spectrum", "Gespiegeld spectrum", "Stereo links/rechts", "Circulair spectrum", "Golfvorm", "Spectrumtunnel", "Retro Hi-Fi", "Stereo boven/onder", "LED VU-meters", "Analoge VU-meters", "Minimaal"];
    private static readonly string[] ModeEn = ["Classic spectrum", "Mirror spectrum", "Left/right stereo", "Circular spectrum", "Waveform", "Spectrum tunnel", "Retro Hi-Fi", "Upper/lower stereo", "LED VU meters", "Analogue VU meters", "Minimal"];
    /// <summary>
    /// Each gain array has ten entries, one per equalizer band; SavePreset refuses these names,
    /// with a case-sensitive match, so user presets can never replace them.
    /// </summary>
    private static readonly Dictionary<string, float[]> FactoryEq = new()
    {
        ["Flat"] = new float[10],
        ["Rock"] = [5, 4, 2, -1, -2, 1, 3, 4, 4, 4],
        ["Pop"] = [-1, 1, 3, 4, 3, 0, -1, -1, 1, 2],
        ["Jazz"] = [4, 3, 1, 2, -1, -1, 1, 2, 3, 4],
        ["Classical"] = [4, 3, 2, 1, -1, -1, 0, 2, 3, 4],
        ["Bass Boost"] = [8, 7, 5, 3, 0, -1, -1, 0, 0, 0],
        ["Vocal"] = [-4, -3, -1, 2, 4, 4, 3, 1, -1, -2]
    };
    private static readonly SolidColorBrush PlaylistGold = new(MediaColor.FromRgb(255, 203, 102));
    private sealed record PlaylistRow(string Number, string Title, string Format, string File);
    private bool IsCurrentBackground((string Key, string Nl, string En, MediaColor Surface) entry) => entry.Key == P.BackgroundTheme;
    private void ToggleCompactClicked(object sender, RoutedEventArgs e) => ToggleCompact();
    private void RaisePlayerClicked(object sender, EventArgs e) => RaisePlayer();
    private void TogglePlayClicked(object sender, EventArgs e) => TogglePlay();
    private void NextClicked(object sender, EventArgs e) => Step(1);
    private void ExitClicked(object sender, EventArgs e) => Close();
    private static bool IsRestoreButton(Button button) => Equals(button.Tag, "restore");

    /// <summary>
    /// A null playlist means the drop goes to whatever owner.CurrentPlaylist is when the drag
    /// arrives, not when the handler was attached.
    /// </summary>
    private sealed class DropTargetState
    {
        public PlaylistTab? playlist;
        public PlayerWindow owner = null!;
        public void DragOver(object sender, DragEventArgs e)
        {
            var target = playlist ?? owner.CurrentPlaylist;
            // Accepts only when the source allows copying, the target is still below
            // LocalPlaylist.Limit, and at least one dropped path counts as audio.
            var accepted = (e.AllowedEffects & DragDropEffects.Copy) != 0 && target.Tracks.Count < LocalPlaylist.Limit && DroppedFiles(e.Data).Any(LocalPlaylist.IsAudio);
            e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
            // The border highlight is only shown on the playlist page, but DragLeave and Drop
            // reset it on any page.
            if (owner.page == "playlist") owner.LocalFiles.BorderBrush = accepted ? owner.Accent : owner.Line;
            e.Handled = true;
        }
        public void DragLeave(object sender, DragEventArgs e) => owner.LocalFiles.BorderBrush = owner.Line;
        public void Drop(object sender, DragEventArgs e)
        {
            // AddDroppedMusic returns how many tracks were added, so a drop of only unusable files
            // reports None to the source.
            var added = (e.AllowedEffects & DragDropEffects.Copy) != 0 ? owner.AddDroppedMusic(e.Data, playlist) : 0;
            owner.LocalFiles.BorderBrush = owner.Line;
            e.Effects = added > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keeps the hex box, the colour sample, the plane, the hue slider and the committed accent in
    /// step. Setting input.Text or hue.Value raises TextChanged or ValueChanged again, and the
    /// synchronizing flag makes those nested calls return immediately instead of looping.
    /// </summary>
    private sealed class AccentPickerState
    {
        public bool synchronizing;
        public TextBox input = null!;
        public ComboBox selector = null!;
        public int customIndex;
        public MediaColor customColour;
        public Border sample = null!;
        public AccentPlane plane = null!;
        public Slider hue = null!;
        public Action<MediaColor> commit = null!;
        public Popup picker = null!;
        public Button trigger = null!;
        public void SyncInput()
        {
            if (synchronizing) return;
            synchronizing = true;
            // The box shows the custom colour's hex only when the custom entry is selected; for
            // any other theme it is reset to "#".
            input.Text = selector.SelectedIndex == customIndex ? ColorHex(customColour) : "#";
            synchronizing = false;
        }
        public void Apply(MediaColor color, bool updateField)
        {
            if (synchronizing) return;
            synchronizing = true;
            customColour = color;
            sample.Background = new SolidColorBrush(color);
            // updateField is false when the colour came from typing, so the user's text is not
            // rewritten while they edit it.
            if (updateField) input.Text = ColorHex(color);
            plane.Select(color);
            // The hue slider follows the plane; this write does not re-enter HueChanged because
            // synchronizing is already set.
            hue.Value = plane.Hue;
            commit(color);
            synchronizing = false;
        }
        public void TogglePicker(object sender, RoutedEventArgs e) => picker.IsOpen = !picker.IsOpen;
        public void PickerOpened(object sender, EventArgs e) => plane.Focus();
        public void PickerKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            picker.IsOpen = false;
            trigger.Focus();
            e.Handled = true;
        }
        public void SelectorChanged(object sender, SelectionChangedEventArgs e) => SyncInput();
        public void InputFocusChanged(object sender, KeyboardFocusChangedEventArgs e) => SyncInput();
        public void InputChanged(object sender, TextChangedEventArgs e)
        {
            // Text that ParseColor rejects, such as a partly typed value, is ignored and leaves
            // the current colour in place.
            if (ParseColor(input.Text) is MediaColor color) Apply(color, false);
        }
        public void PlanePicked(MediaColor color) => Apply(color, true);
        public void HueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (synchronizing) return;
            // The new hue goes to the plane first, so plane.Selected reflects it when it is
            // applied and written back as hex.
            plane.Hue = hue.Value;
            Apply(plane.Selected, true);
        }
    }

    private sealed class SwatchState
    {
        public MediaColor color;
        public AccentPickerState picker = null!;
        /// <summary>
        /// Each swatch carries one fixed colour and goes through the same Apply path as the plane,
        /// so the hex box is updated too.
        /// </summary>
        public void Click(object sender, RoutedEventArgs e) => picker.Apply(color, true);
    }

    private sealed class FavoriteDragState
    {
        public FavoriteDragAdorner ghost = null!;
        public PlayerWindow owner = null!;
        public void Follow()
        {
            // The WinForms cursor position is in screen coordinates; PointFromScreen converts it
            // to Root coordinates for the ghost adorner.
            var position = System.Windows.Forms.Cursor.Position;
            ghost.Follow(owner.Root.PointFromScreen(new WpfPoint(position.X, position.Y)));
        }
        /// <summary>
        /// GiveFeedback is raised on the drag source during the drag, so the ghost is repositioned
        /// as the cursor moves.
        /// </summary>
        public void GiveFeedback(object sender, GiveFeedbackEventArgs e) => Follow();
    }

    private sealed class EqualizerState
    {
        public string selectedPreset = "";
        public PlayerWindow owner = null!;
        public EqualizerPlot graph = null!;
        public Button power = null!;
        public ComboBox preset = null!;
        public Slider[] sliders = [];
        /// <summary>
        /// Set while LoadValues moves the sliders, so band handlers skip resetting the preset box
        /// and skip per-band apply and save.
        /// </summary>
        public bool loadingPreset;
        public (string Name, float[] Gains)[] presetValues = [];
        public bool IsSelectedPreset((string Name, float[] Gains) item) => item.Name == selectedPreset;
        public void SavePreset()
        {
            var name = owner.Prompt(owner.T("Equalizervoorinstelling", "Equalizer preset"), owner.T("Naam", "Name"), "");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // A blank name cancels. An existing custom preset with the same trimmed name is
            // silently overwritten by the indexer.
            if (FactoryEq.ContainsKey(name)) { MessageBox.Show(owner, owner.T("Kies een eigen naam naast de fabrieksvoorinstellingen.", "Choose a name distinct from the factory presets."), "Weldebex (Audio)station"); return; }
            // The gains are cloned so later slider moves, which write into P.Eq, do not change the
            // saved preset. The equalizer is then rebuilt around the new name.
            owner.P.Presets[name] = (float[])owner.P.Eq.Clone(); owner.store.Save(); owner.BuildEqualizer(name);
        }
        public void Refresh() { graph.Update(owner.P.Eq, owner.P.EqEnabled, owner.audio.EqualizerSampleRate); power.Content = owner.P.EqEnabled ? owner.T("●  EQ aan", "●  EQ on") : owner.T("○  EQ uit", "○  EQ off"); power.Foreground = owner.P.EqEnabled ? owner.AccentText : owner.Muted; power.BorderBrush = owner.P.EqEnabled ? owner.Accent : owner.Line; Tip(power, (string)power.Content); }
        public void PowerClicked(object sender, RoutedEventArgs e) { owner.P.EqEnabled = !owner.P.EqEnabled; owner.ApplySound(); owner.SaveSoon(); Refresh(); }
        public void SetBand(int band, double value) => sliders[band].Value = value;
        public void LoadValues(float[] values)
        {
            loadingPreset = true;
            // values must hold at least sliders.Length entries. Each slider change still writes
            // P.Eq through its band handler, and sound and save run once afterwards.
            for (var i = 0; i < sliders.Length; i++) sliders[i].Value = values[i];
            loadingPreset = false;
            owner.ApplySound(); owner.SaveSoon(); Refresh();
        }
        public void Reset()
        {
            // Index 0 first makes PresetChanged return early, so Flat is loaded only once, here,
            // and EqEnabled is left as it was.
            preset.SelectedIndex = 0;
            LoadValues(FactoryEq["Flat"]);
        }
        public void PresetChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is an entry with no gains, so combo index i maps to presetValues[i - 1]. For
            // example, index 3 loads presetValues[2]. Picking a real preset also switches the
            // equalizer on.
            if (preset.SelectedIndex <= 0) return;
            owner.P.EqEnabled = true;
            LoadValues(presetValues[preset.SelectedIndex - 1].Gains);
        }
    }

    private sealed class EqualizerBandState
    {
        public TextBlock readout = null!;
        public Slider slider = null!;
        public int index;
        public EqualizerState equalizer = null!;
        /// <summary>
        /// Positive gains get a plus sign and at most one decimal, so 3.5 shows "+3.5", -2 shows
        /// "-2" and 0 shows "0"; values that round to zero also show "0".
        /// </summary>
        public void ShowGain(double gain) => readout.Text = gain.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture);
        public void SliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ShowGain(slider.Value);
            // P.Eq is written before the loadingPreset check, so preset loads still update the
            // stored gains.
            equalizer.owner.P.Eq[index] = (float)slider.Value;
            if (equalizer.loadingPreset) return;
            // Moving a band by hand means the gains no longer match a named preset, so the combo
            // returns to index 0, which PresetChanged ignores.
            equalizer.preset.SelectedIndex = 0;
            equalizer.owner.ApplySound(); equalizer.owner.SaveSoon(); equalizer.Refresh();
        }
    }

    private sealed class StationEditorState
    {
        public StackPanel panel = null!;
        public PlayerWindow owner = null!;
        public Window dialog = null!;
        public string logo = "";
        public TextBox name = null!;
        public TextBox url = null!;
        public TextBox alt = null!;
        public Station? existing;
        public TextBox country = null!;
        public TextBox region = null!;
        public TextBox tags = null!;
        /// <summary>
        /// Appends a label and a text box to the dialog panel in call order and returns the box for
        /// later reading; max caps the input length.
        /// </summary>
        public TextBox AddField(string text, string value, int max = 1200)
        {
            panel.Children.Add(Label(text, 14, owner.Muted));
            var box = new TextBox { Text = value, Margin = new(0, 4, 0, 8), MaxLength = max };
            Tip(box, text);
            panel.Children.Add(box);
            return box;
        }
        public void ChooseLogo()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "PNG, JPEG, BMP|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true };
            // The chosen path is kept only if Bitmap can load it; otherwise the previous logo
            // stays.
            if (dialog.ShowDialog(this.dialog) == true && Bitmap(dialog.FileName) is not null) logo = dialog.FileName;
        }
        public void SaveStation()
        {
            // The name must not be blank, the primary URL must pass Store.IsStream, and the
            // alternative URL may be empty but otherwise must pass too.
            if (string.IsNullOrWhiteSpace(name.Text) || !Store.IsStream(url.Text.Trim()) || (alt.Text.Trim().Length > 0 && !Store.IsStream(alt.Text.Trim())))
            { MessageBox.Show(this.dialog, owner.T("Geef een naam en geldige HTTP(S)-streamadressen op.", "Enter a name and valid HTTP(S) stream URLs."), "Weldebex (Audio)station"); return; }
            // The first two slots always hold the primary and alternative URL, with the
            // alternative possibly empty. Any extra streams of an existing station, from index 2
            // on, are carried over unchanged.
            var streams = (new[] { url.Text.Trim(), alt.Text.Trim() })
                .Concat(existing?.Streams.Skip(2) ?? Array.Empty<string>());
            var id = existing?.Id ?? Guid.NewGuid().ToString("D");
            // Only a fully qualified path, such as a newly chosen file, is copied into the logos
            // folder as the station id plus the lowercased extension. The copy is skipped when the
            // file already is that target, and an existing file is overwritten.
            if (Path.IsPathFullyQualified(logo))
            {
                var dir = Path.Combine(Store.DirectoryPath, "logos");
                Directory.CreateDirectory(dir);
                var target = Path.Combine(dir, id + Path.GetExtension(logo).ToLowerInvariant());
                if (!Path.GetFullPath(logo).Equals(target, StringComparison.OrdinalIgnoreCase)) File.Copy(logo, target, true);
                // Drops any owner.logos entry keyed by the target path, since the file behind it
                // may just have been replaced.
                owner.logos.Remove(target);
                logo = target;
            }
            // Only the country is trimmed and uppercased; codec, bitrate, artwork and homepage
            // come from the existing station, or are empty or zero for a new one.
            owner.store.Upsert(new(id, name.Text, country.Text.Trim().ToUpperInvariant(), region.Text, tags.Text, streams.ToArray(), logo, existing?.Codec ?? "", existing?.Bitrate ?? 0, existing?.ArtworkUrl ?? "", existing?.Homepage ?? ""));
            // Setting DialogResult closes the modal editor and reports success to ShowDialog.
            this.dialog.DialogResult = true;
        }
        /// <summary>
        /// With no existing station the comparison is against null, so it matches only a station
        /// whose Id is null.
        /// </summary>
        public bool IsExisting(Station s) => s.Id == existing?.Id;
    }
}
