/*
 * Blazor page that lists the automation's macros and edits one macro at a time, building all of
 * its markup by hand in BuildRenderTree. In list mode, clicking a macro row toggles an expanded
 * view with its ID, run URL and step descriptions, and a pencil button opens the editor. Opening
 * the editor snapshots the current outputs and deep-copies the macro's steps into page fields. The
 * step rows and the step selector change only that copy; Save checks and rounds it and writes it
 * back to the Automation object, while Cancel just clears the fields. Radio, playlist and
 * playlist-action names are fetched once from the core's browse service at initialization and feed
 * the step defaults and dropdowns.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Newtonsoft.Json;

using macroon;
using macroon.automation;

namespace roon_extension_macroon.Pages
{
    /// <summary>
    /// Routable page component. Whether editMacro is null decides which view renders: the macro
    /// list or the editor.
    /// </summary>
    [Route("/macros")]
    public class Macros : ComponentBase
    {
        [Inject]
        private IJSRuntime JsRuntime { get; set; }
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        /// <summary>
        /// Source of the connection state, trial flag and the Automation instance that all reads
        /// and writes go through.
        /// </summary>
        [Inject]
        private RoonExtensionProvider RoonExtensionProvider { get; set; }


        /// <summary>
        /// Captured once in OnInitialized from the provider. While it is null, nothing below the
        /// heading renders and every action method returns early.
        /// </summary>
        private Automation? automation = null;
        /// <summary>
        /// The macro currently being edited, or null in list mode. For a new macro it has a null Id
        /// until the first successful save.
        /// </summary>
        private Macro? editMacro = null;
        /// <summary>
        /// Working title, updated on every keystroke by the title input so the editor heading
        /// follows the typing. It is only written back to the automation on save.
        /// </summary>
        private string? editMacroTitle;
        /// <summary>
        /// Value of the step-type selector. It holds the placeholder "sel_step_select" whenever
        /// nothing is chosen, which addMacroStep ignores.
        /// </summary>
        private string? editNextStep;
        /// <summary>
        /// Deep copy of the edited macro's steps. Adding, deleting and editing steps touch only
        /// this list, so Cancel can discard changes by dropping it.
        /// </summary>
        private List<MacroStep>? editMacroSteps = null;
        /// <summary>
        /// Ids of every transport output, snapshotted when editing starts. Output dropdowns offer
        /// these, and a step whose output is not in the list renders read-only.
        /// </summary>
        private List<string>? editOutputIds = null;
        /// <summary>
        /// Subset of output ids whose volume can be set to an absolute value, as filtered in
        /// _editMacro. Only these are offered to the two volume step types.
        /// </summary>
        private List<string>? editOutputVolumeIds = null;
        /// <summary>
        /// Marker used as GroupOutputs.OutputIdOther. It is the default for new group steps and is
        /// restored whenever the step's main output changes.
        /// </summary>
        private string outputIdAll = "all";
        /// <summary>
        /// Internet radio titles loaded in OnInitializedAsync. While this is null, Play Radio steps
        /// cannot be added and existing ones render as plain descriptions.
        /// </summary>
        private List<string>? radios = null;
        private List<string>? playlists = null;
        /// <summary>
        /// Action names for a playlist, read from the first playlist only and without "Start
        /// Radio". A Play Playlist step can be added or edited only when this list is non-empty.
        /// </summary>
        private List<string>? playlistActions = null;

        /// <summary>
        /// Choices for the step-type selector. Each Value must match one of the string comparisons
        /// in addMacroStep, or choosing it adds nothing.
        /// </summary>
        private static readonly (string Value, string Text)[] nextStepOptions =
        {
            ("sel_step_volume", "Set Volume"),
            ("sel_step_volume_relative", "Set Volume Relative"),
            ("sel_step_play", "Play"),
            ("sel_step_play_queue", "Play Queue"),
            ("sel_step_play_radio", "Play Radio"),
            ("sel_step_play_playlist", "Play Playlist"),
            ("sel_step_play_tag", "Play Tag"),
            ("sel_step_pause", "Pause"),
            ("sel_step_playpause", "PlayPause"),
            ("sel_step_next", "Next"),
            ("sel_step_previous", "Previous"),
            ("sel_step_stop", "Stop"),
            ("sel_step_standby", "Standby"),
            ("sel_step_roon_radio", "Roon Radio"),
            ("sel_step_wait", "Wait"),
            ("sel_group_outputs", "Group Outputs"),
            ("sel_ungroup_outputs", "Ungroup Outputs"),
            ("sel_step_transferzone", "Transfer Zone")
        };

        /// <summary>
        /// Renders the page title and a heading, then the editor or the macro list. The heading
        /// depends on the connection and on whether a macro is being edited.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sets the browser tab title through the PageTitle component, with the text supplied
            // as its ChildContent fragment.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "macro.on - Macros")));
            builder.CloseComponent();

            // Without a connection only the waiting message shows. While editing, the heading
            // appends the live editMacroTitle.
            if (RoonExtensionProvider.Inst.IsConnected)
            {
                if (editMacro == null)
                {
                    builder.AddMarkupContent(3, "<h2>Macros</h2>");
                }
                else
                {
                    builder.OpenElement(4, "h2");
                    builder.AddContent(5, "Edit Macro | ");
                    builder.AddContent(6, editMacroTitle);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(7, "<label><span style=\"opacity: 0.66; font-size: larger;\">Waiting for connection to your core&#8230;</span></label>");
            }

            // Stops after the heading when disconnected or when the automation has no macro array
            // yet, so the helpers below can treat automation.Macros as non-null.
            if (!RoonExtensionProvider.Inst.IsConnected || automation == null || automation.Macros == null)
                return;

            // Each view is wrapped in its own region, so its sequence numbers start again at 0
            // without clashing with the ones used above.
            if (editMacro != null)
            {
                builder.OpenRegion(8);
                renderEditor(builder);
                builder.CloseRegion();
            }
            else
            {
                builder.OpenRegion(9);
                renderMacroList(builder);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Builds the editor: a title input, one row per working step with a delete button and
        /// type-specific controls, an add row with the step-type selector, and the
        /// Save/Cancel/Delete buttons.
        /// </summary>
        private void renderEditor(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "class", "table no_border");
            builder.AddAttribute(2, "style", "margin-top: 1.5em;");
            builder.OpenElement(3, "tbody");

            // First row: the title label, an empty spacer cell that keeps the column widths
            // aligned with the step rows, and the text input.
            builder.OpenElement(4, "tr");
            builder.AddMarkupContent(5, "<td colspan=\"1\" style=\"vertical-align: baseline; width: 60px;\"><label>Title:</label></td>\n<td style=\"vertical-align: baseline; width: 180px;\"></td>");
            builder.OpenElement(6, "td");
            builder.AddAttribute(7, "style", "vertical-align: baseline;");
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "type", "text");
            builder.AddAttribute(10, "size", "40");
            // Updating on input as well as change keeps editMacroTitle current while typing, so
            // the heading and a Save click right after typing see the latest text.
            builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => editMacroTitle = e?.Value?.ToString()));
            builder.AddAttribute(12, "autofocus");
            builder.AddAttribute(13, "value", BindConverter.FormatValue(editMacroTitle));
            builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => editMacroTitle = value, editMacroTitle));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(15, "<tr><td colspan=\"2\" style=\"vertical-align: baseline;\"><label>Macro&nbsp;Steps:</label></td></tr>");

            // Steps and the add row appear only while a working copy exists. In editor mode
            // _editMacro always sets one, even for a new macro.
            if (editMacroSteps != null)
            {
                // Rows reuse the same sequence numbers on each pass and set no keys, so Blazor
                // matches them to the previous render by position.
                foreach (var step in editMacroSteps)
                {
                    builder.OpenElement(16, "tr");
                    builder.OpenElement(17, "td");
                    builder.AddAttribute(18, "style", "vertical-align: top; width: 60px");
                    builder.OpenElement(19, "button");
                    builder.AddAttribute(20, "class", "btn btn-edit-macro-step");
                    // The closure captures this iteration's step object, so the trash button
                    // removes exactly that instance from the working list.
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => deleteMacroStep(step)));
                    builder.AddMarkupContent(22, "<span class=\"oi oi-trash\"></span>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(23, "td");
                    builder.AddAttribute(24, "style", "vertical-align: baseline; width: 180px");
                    builder.OpenElement(25, "label");
                    builder.AddContent(26, step.Title);
                    builder.CloseElement();
                    builder.CloseElement();
                    // The settings cells come from a helper with its own numbering, so they are
                    // wrapped in a region to keep them apart from this row's sequence numbers.
                    builder.OpenRegion(27);
                    renderStepSettings(builder, step);
                    builder.CloseRegion();
                    builder.CloseElement();
                }

                // The add row: a plus button that runs addMacroStep with the current selector
                // value, next to the selector bound two-way to editNextStep.
                builder.OpenElement(30, "tr");
                builder.OpenElement(31, "td");
                builder.AddAttribute(32, "style", "vertical-align: top;");
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "class", "btn btn-edit-macro-step");
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => addMacroStep()));
                builder.AddMarkupContent(36, "<span class=\"oi oi-plus\"></span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(37, "td");
                builder.AddAttribute(38, "colspan", "2");
                builder.AddAttribute(39, "style", "vertical-align: baseline;");
                // The select's value is bound to editNextStep. Resetting that field to the
                // placeholder after an add also resets what the browser shows.
                builder.OpenElement(40, "select");
                builder.AddAttribute(41, "name", "sel_step");
                builder.AddAttribute(42, "style", "padding: 0.25em;");
                builder.AddAttribute(43, "value", BindConverter.FormatValue(editNextStep));
                builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => editNextStep = value, editNextStep));
                builder.SetUpdatesAttributeName("value");
                // The placeholder is disabled, so the user cannot pick it again once another
                // option is chosen. Its value matches the string addMacroStep ignores.
                builder.OpenElement(45, "option");
                builder.AddAttribute(46, "value", "sel_step_select");
                builder.AddAttribute(47, "selected");
                builder.AddAttribute(48, "disabled");
                builder.AddContent(49, "Select next step and press +");
                builder.CloseElement();
                // One option per entry of nextStepOptions, in array order.
                foreach (var option in nextStepOptions)
                {
                    builder.OpenElement(50, "option");
                    builder.AddAttribute(51, "value", option.Value);
                    builder.AddContent(52, option.Text);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            // Save and Cancel always appear. Delete appears only for a macro that already has an
            // Id, that is, one that has been saved before.
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "style", "margin-top: 2em;");
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "btn btn-edit-macro");
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => saveMacro()));
            builder.AddContent(65, "Save");
            builder.CloseElement();
            builder.AddMarkupContent(66, "\n");
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "class", "btn btn-edit-macro");
            builder.AddAttribute(69, "style", "margin-left: 0.5em;");
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => cancelEditMacro()));
            builder.AddContent(71, "Cancel");
            builder.CloseElement();
            if (editMacro != null && editMacro.Id != null)
            {
                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "class", "btn btn-edit-macro");
                builder.AddAttribute(74, "style", "margin-left: 2.5em;");
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => deleteMacro()));
                builder.AddContent(76, "Delete");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the settings cell(s) for one step. The first branch whose step part is set and
        /// whose referenced ids are all still valid wins. Otherwise the final branch shows the
        /// step's read-only Description. For example, a Play step whose output has disappeared from
        /// editOutputIds, or a RoonRadio step, which has no branch here, shows only its description
        /// and can only be deleted.
        /// </summary>
        private void renderStepSettings(RenderTreeBuilder builder, MacroStep step)
        {
            // Wait steps need no id check. They edit seconds (0–99999) and milliseconds (0–999) as
            // nullable ints.
            if (step.Wait != null)
            {
                var wait = step.Wait;
                builder.OpenElement(0, "td");
                builder.AddAttribute(1, "style", "vertical-align: baseline;");
                builder.AddContent(2, " Seconds ");
                renderNumberInput(builder, 3, "0", "99999", null, "6", "margin-right: 1em;", wait.DelaySeconds, (int? value) => wait.DelaySeconds = value);
                builder.AddContent(4, " Milliseconds ");
                renderNumberInput(builder, 5, "0", "999", null, "4", null, wait.DelayMilliSeconds, (int? value) => wait.DelayMilliSeconds = value);
                builder.CloseElement();
            }
            else if (step.Volume != null && isKnownId(editOutputVolumeIds, step.Volume.OutputId))
            {
                // Absolute volume edits require the output to be volume-capable; the selector
                // offers only editOutputVolumeIds. Values here are not rounded; saveMacro clamps
                // and rounds them to the output's range and step.
                var volume = step.Volume;
                builder.OpenElement(10, "td");
                builder.AddAttribute(11, "style", "vertical-align: baseline;");
                builder.AddContent(12, " Output ");
                renderSelect(builder, 13, "sel_output", editOutputVolumeIds!, volume.OutputId, outputName, value => volume.OutputId = value);
                builder.AddContent(14, " Volume ");
                renderNumberInput(builder, 15, "-1000", "1000", "0.1", "5", null, volume.Value, (float? value) => volume.Value = value);
                builder.CloseElement();
            }
            else if (step.VolumeRelative != null && isKnownId(editOutputVolumeIds, step.VolumeRelative.OutputId))
            {
                // Relative volume also edits a duration in seconds. The step value of 0.1 only
                // sets the browser's spinner increment; saveMacro does the real rounding.
                var volumeRelative = step.VolumeRelative;
                builder.OpenElement(20, "td");
                builder.AddAttribute(21, "style", "vertical-align: baseline;");
                builder.AddContent(22, " Output ");
                renderSelect(builder, 23, "sel_output", editOutputVolumeIds!, volumeRelative.OutputId, outputName, value => volumeRelative.OutputId = value);
                builder.AddContent(24, " Volume Change ");
                renderNumberInput(builder, 25, "-1000", "1000", "0.1", "3", "margin-right: 1em;", volumeRelative.Value, (float? value) => volumeRelative.Value = value);
                builder.AddContent(26, " Duration Seconds ");
                renderNumberInput(builder, 27, "0", "1000", "1", "3", null, volumeRelative.DurationSeconds, (int? value) => volumeRelative.DurationSeconds = value);
                builder.CloseElement();
            }
            else if (step.Play != null && isKnownId(editOutputIds, step.Play.OutputId))
            {
                // Transport-only steps (play, pause, play/pause, next, previous, stop, standby,
                // play queue) share renderOutputCell. Each passes a different sequence number so
                // the branches stay distinct in the diff.
                var play = step.Play;
                renderOutputCell(builder, 30, play.OutputId, value => play.OutputId = value);
            }
            else if (step.Pause != null && isKnownId(editOutputIds, step.Pause.OutputId))
            {
                var pause = step.Pause;
                renderOutputCell(builder, 31, pause.OutputId, value => pause.OutputId = value);
            }
            else if (step.PlayPause != null && isKnownId(editOutputIds, step.PlayPause.OutputId))
            {
                var playPause = step.PlayPause;
                renderOutputCell(builder, 32, playPause.OutputId, value => playPause.OutputId = value);
            }
            else if (step.Next != null && isKnownId(editOutputIds, step.Next.OutputId))
            {
                var next = step.Next;
                renderOutputCell(builder, 33, next.OutputId, value => next.OutputId = value);
            }
            else if (step.Previous != null && isKnownId(editOutputIds, step.Previous.OutputId))
            {
                var previous = step.Previous;
                renderOutputCell(builder, 34, previous.OutputId, value => previous.OutputId = value);
            }
            else if (step.Stop != null && isKnownId(editOutputIds, step.Stop.OutputId))
            {
                var stop = step.Stop;
                renderOutputCell(builder, 35, stop.OutputId, value => stop.OutputId = value);
            }
            else if (step.Standby != null && isKnownId(editOutputIds, step.Standby.OutputId))
            {
                var standby = step.Standby;
                renderOutputCell(builder, 36, standby.OutputId, value => standby.OutputId = value);
            }
            else if (step.PlayQueue != null && isKnownId(editOutputIds, step.PlayQueue.OutputId))
            {
                var playQueue = step.PlayQueue;
                renderOutputCell(builder, 37, playQueue.OutputId, value => playQueue.OutputId = value);
            }
            else if (step.PlayRadio != null && isKnownId(editOutputIds, step.PlayRadio.OutputId)
                && radios != null && radios.Contains(step.PlayRadio.Source))
            {
                // Editable only when both the output and the saved source title are still known. A
                // radio renamed or removed on the core makes the step read-only.
                var playRadio = step.PlayRadio;
                builder.OpenElement(40, "td");
                builder.AddAttribute(41, "style", "vertical-align: baseline;");
                builder.AddContent(42, " Output ");
                renderSelect(builder, 43, "sel_output", editOutputIds!, playRadio.OutputId, outputName, value => playRadio.OutputId = value);
                builder.AddContent(44, " Source ");
                renderSelect(builder, 45, "sel_radio", radios, playRadio.Source, value => value, value => playRadio.Source = value);
                builder.CloseElement();
            }
            else if (step.PlayTag != null && isKnownId(editOutputIds, step.PlayTag.OutputId))
            {
                // The tag is free text bound on change. An empty tag is accepted here but makes
                // saveMacro abort.
                var playTag = step.PlayTag;
                builder.OpenElement(50, "td");
                builder.AddAttribute(51, "style", "vertical-align: baseline;");
                builder.AddContent(52, " Output ");
                renderSelect(builder, 53, "sel_output", editOutputIds!, playTag.OutputId, outputName, value => playTag.OutputId = value);
                builder.AddContent(54, " Tag ");
                builder.OpenElement(55, "input");
                builder.AddAttribute(56, "type", "text");
                builder.AddAttribute(57, "size", "20");
                builder.AddAttribute(58, "value", BindConverter.FormatValue(playTag.Tag));
                builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => playTag.Tag = value, playTag.Tag));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (step.GroupOutputs != null && isKnownId(editOutputIds, step.GroupOutputs.OutputId)
                && step.GroupOutputs.OutputIdOther != null
                && (step.GroupOutputs.OutputIdOther == outputIdAll || isKnownId(editOutputIds, step.GroupOutputs.OutputIdOther)))
            {
                // Grouping edits the main output, the output to add (either the outputIdAll marker
                // or a known id), and an if-playing flag.
                var group = step.GroupOutputs;
                builder.OpenElement(60, "td");
                builder.AddAttribute(61, "style", "vertical-align: baseline;");
                builder.AddContent(62, " Output ");
                // Changing the main output resets the partner to the "all" marker, so a partner
                // picked for the old main output is not kept.
                renderSelect(builder, 63, "sel_output", editOutputIds!, group.OutputId, outputName, value =>
                {
                    group.OutputId = value;
                    group.OutputIdOther = outputIdAll;
                });
                builder.AddContent(64, " Output To Be Added ");
                // The partner choices come from group.CanGroupWith() rather than editOutputIds.
                // The branch condition still requires any non-marker partner to be a known output
                // id.
                renderSelect(builder, 65, "sel_output_other", group.CanGroupWith(), group.OutputIdOther, outputName, value => group.OutputIdOther = value);
                builder.AddContent(66, " If Playing ");
                builder.OpenElement(67, "input");
                builder.AddAttribute(68, "type", "checkbox");
                builder.AddAttribute(69, "style", "margin-left: 0.5em; margin-right: 1em;");
                builder.AddAttribute(70, "checked", BindConverter.FormatValue(group.IfPlaying));
                builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, (bool? value) => group.IfPlaying = value, group.IfPlaying));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (step.TransferZone != null && isKnownId(editOutputIds, step.TransferZone.OutputIdFrom)
                && isKnownId(editOutputIds, step.TransferZone.OutputIdTo))
            {
                // Transfer edits a source and destination output. The destination list omits the
                // current source, so the two cannot be chosen equal through the UI.
                var transfer = step.TransferZone;
                builder.OpenElement(72, "td");
                builder.AddAttribute(73, "style", "vertical-align: baseline;");
                builder.AddContent(74, " Output From ");
                renderSelect(builder, 75, "sel_output", editOutputIds!, transfer.OutputIdFrom, outputName, value =>
                {
                    transfer.OutputIdFrom = value;
                    // A source equal to the destination moves the destination to the first other
                    // output.
                    if (transfer.OutputIdTo == value)
                        transfer.OutputIdTo = editOutputIds!.First(id => id != value);
                });
                builder.AddContent(76, " Output To ");
                // Filtering by the source at render time means the destination dropdown rebuilds
                // whenever the source changes.
                renderSelect(builder, 77, "sel_output_other", editOutputIds!.Where(id => id != transfer.OutputIdFrom), transfer.OutputIdTo, outputName, value => transfer.OutputIdTo = value);
                builder.CloseElement();
            }
            else if (step.UngroupOutputs != null && isKnownId(editOutputIds, step.UngroupOutputs.OutputId))
            {
                // Ungrouping edits one output and a non-nullable All flag, unlike IfPlaying above,
                // which is nullable.
                var ungroup = step.UngroupOutputs;
                builder.OpenElement(80, "td");
                builder.AddAttribute(81, "style", "vertical-align: baseline;");
                builder.AddContent(82, " Output To Be Removed ");
                renderSelect(builder, 83, "sel_output", editOutputIds!, ungroup.OutputId, outputName, value => ungroup.OutputId = value);
                builder.AddContent(84, " All ");
                builder.OpenElement(85, "input");
                builder.AddAttribute(86, "type", "checkbox");
                builder.AddAttribute(87, "style", "margin-left: 0.5em; margin-right: 1em;");
                builder.AddAttribute(88, "checked", BindConverter.FormatValue(ungroup.All));
                builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => ungroup.All = value, ungroup.All));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (step.PlayPlaylist != null && isKnownId(editOutputIds, step.PlayPlaylist.OutputId)
                && playlists != null && playlists.Contains(step.PlayPlaylist.Source)
                && playlistActions != null && playlistActions.Contains(step.PlayPlaylist.Action))
            {
                // Requires the output, playlist title and action title all to be present in the
                // current lists, each rendered as its own dropdown.
                var playPlaylist = step.PlayPlaylist;
                builder.OpenElement(90, "td");
                builder.AddAttribute(91, "style", "vertical-align: baseline;");
                builder.AddContent(92, " Output ");
                renderSelect(builder, 93, "sel_output", editOutputIds!, playPlaylist.OutputId, outputName, value => playPlaylist.OutputId = value);
                builder.AddContent(94, " Source ");
                renderSelect(builder, 95, "sel_playlist", playlists, playPlaylist.Source, value => value, value => playPlaylist.Source = value);
                builder.AddContent(96, " Action ");
                renderSelect(builder, 97, "sel_action", playlistActions, playPlaylist.Action, value => value, value => playPlaylist.Action = value);
                builder.CloseElement();
            }
            else
            {
                // Fallback for any step not matched above. It shows the step's own Description as
                // plain text.
                builder.OpenElement(98, "td");
                builder.AddAttribute(99, "style", "vertical-align: baseline;");
                builder.AddContent(100, step.Description);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Shared single-cell renderer for steps whose only setting is an output id from
        /// editOutputIds. The region isolates its numbering from the other cells in
        /// renderStepSettings.
        /// </summary>
        private void renderOutputCell(RenderTreeBuilder builder, int sequence, string? selected, Action<string> onSelect)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "style", "vertical-align: baseline;");
            builder.AddContent(2, " Output ");
            renderSelect(builder, 3, "sel_output", editOutputIds!, selected, outputName, onSelect);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a select with one option per value. The current value is marked selected, and
        /// the label comes from display (output names, or the value itself for radios and
        /// playlists). This is one-way: the select sends changes through onSelect, and the selected
        /// option is recomputed on every render.
        /// </summary>
        private void renderSelect(RenderTreeBuilder builder, int sequence, string name, IEnumerable<string> values, string? selected, Func<string, string?> display, Action<string> onSelect)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "select");
            builder.AddAttribute(1, "name", name);
            builder.AddAttribute(2, "style", "margin-right: 1em; padding: 0.25em;");
            // Only string values reach onSelect. The handler writes straight into the step object
            // of the working copy.
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                if (e.Value is string value)
                    onSelect(value);
            }));
            foreach (var value in values)
            {
                builder.OpenElement(4, "option");
                builder.AddAttribute(5, "value", value);
                // Nothing is marked selected when the current value is not in values, so the
                // browser then shows the first option even though the step keeps its old value.
                if (value == selected)
                    builder.AddAttribute(6, "selected");
                builder.AddContent(7, display(value));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Generic number input with optional step and style attributes, two-way bound to a
        /// nullable numeric through a setter. The region lets each call start at sequence 0.
        /// </summary>
        private void renderNumberInput<T>(RenderTreeBuilder builder, int sequence, string min, string max, string? step, string size, string? style, T value, Action<T> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "number");
            builder.AddAttribute(2, "min", min);
            builder.AddAttribute(3, "max", max);
            if (step != null)
                builder.AddAttribute(4, "step", step);
            builder.AddAttribute(5, "size", size);
            if (style != null)
                builder.AddAttribute(6, "style", style);
            // Invariant culture keeps "." as the decimal separator, which HTML number inputs
            // expect whatever the server culture. For example, 0.5 stays "0.5" rather than "0,5".
            builder.AddAttribute(7, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
            // The binder parses the browser value with the same invariant culture and passes the
            // result to setter. A blank field becomes null for nullable types.
            builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds the macro list: one row per macro, an expandable details block with ID, run URL
        /// and steps, and a final Add Macro button.
        /// </summary>
        private void renderMacroList(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "class", "table no_border");
            builder.AddAttribute(2, "style", "margin-top: 2em;");
            builder.OpenElement(3, "tbody");

            // Safe only because BuildRenderTree returns early when automation or its Macros is
            // null.
            foreach (var macro in automation!.Macros!)
            {
                builder.OpenElement(4, "tr");
                // Macros the automation reports as disabled are dimmed. Their rows still toggle,
                // but editMacroById refuses them in the trial version.
                builder.AddAttribute(5, "style", automation.IsMacroDisabled(macro.Id) ? "opacity: 0.4;" : "");
                builder.OpenElement(6, "td");
                builder.OpenElement(7, "div");
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "class", "btn btn-macro");
                builder.AddAttribute(10, "style", "text-align: left; padding: 0;");
                // Toggling flips Expanded on the macro object held by the automation, so the flag
                // is not page-local state.
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => toggleMacro(macro.Id)));
                builder.OpenElement(12, "table");
                builder.OpenElement(13, "tbody");
                builder.OpenElement(14, "tr");
                builder.OpenElement(15, "td");
                builder.AddAttribute(16, "style", "padding: 0; width: 30px; vertical-align: top;");
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "oi " + (macro.Expanded ? "oi-caret-bottom" : "oi-caret-right"));
                builder.AddAttribute(19, "style", "font-size: medium; margin-right: " + (macro.Expanded ? "0.25em" : "0.5em") + "; margin-left: " + (macro.Expanded ? "0em" : "0.25em") + ";");
                builder.AddAttribute(20, "aria-hidden", "true");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(21, "td");
                builder.AddAttribute(22, "style", "padding: 0; vertical-align: top;");
                builder.AddContent(23, macro.DisplayName);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(24, "\n");
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "btn btn-edit-macro-pencil");
                builder.AddAttribute(27, "style", "margin-left: 31px;");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editMacroById(macro.Id)));
                builder.AddMarkupContent(29, "<span class=\"oi oi-pencil\"></span>");
                builder.CloseElement();
                builder.CloseElement();

                // Expanded view: the macro's Id and the URL that runs it.
                if (macro.Expanded)
                {
                    builder.OpenElement(30, "div");
                    builder.OpenElement(31, "table");
                    builder.AddAttribute(32, "class", "table no_border");
                    builder.AddAttribute(33, "style", "margin-top: 0.8em; margin-bottom: 0.4em; margin-left: 32px");
                    builder.OpenElement(34, "tbody");
                    builder.OpenElement(35, "tr");
                    builder.AddMarkupContent(36, "<td style=\"vertical-align: top; width: 200px; padding: 0;\"><span style=\"opacity: 0.66;\">Macro&nbsp;ID</span></td>");
                    builder.OpenElement(37, "td");
                    builder.AddAttribute(38, "style", "vertical-align: top; padding: 0;");
                    builder.AddContent(39, macro.Id);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(40, "tr");
                    builder.AddMarkupContent(41, "<td style=\"vertical-align: top; padding: 0;\"><span style=\"opacity: 0.66;\">Run&nbsp;URL</span></td>");
                    builder.OpenElement(42, "td");
                    builder.AddAttribute(43, "style", "vertical-align: top; padding: 0;");
                    // The run URL is the app's base URI followed by the relative API path and the
                    // macro Id. This depends on BaseUri ending with "/", which NavigationManager
                    // guarantees.
                    builder.AddContent(44, NavigationManager.BaseUri);
                    builder.AddContent(45, "api/v1/Macro/Run?id=");
                    builder.AddContent(46, macro.Id);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Steps are listed only when expanded, each as a bullet with its Title and
                // Description.
                if (macro.Steps != null && macro.Expanded)
                {
                    builder.OpenElement(50, "div");
                    builder.OpenElement(51, "table");
                    builder.AddAttribute(52, "class", "table no_border");
                    builder.AddAttribute(53, "style", "margin-top: 0em; margin-left: 32px;");
                    builder.OpenElement(54, "tbody");
                    builder.AddMarkupContent(55, "<tr><td style=\"vertical-align: top; padding: 0.4em 0 0 0; width: 200px;\"><span style=\"opacity: 0.66;\">Macro&nbsp;Steps</span></td></tr>");
                    foreach (var step in macro.Steps)
                    {
                        builder.OpenElement(56, "tr");
                        builder.OpenElement(57, "td");
                        builder.AddAttribute(58, "style", "vertical-align: top; padding: 0.4em 0 0 0;");
                        builder.AddContent(59, "\u00A0•\u00A0\u00A0");
                        builder.AddContent(60, step.Title);
                        builder.CloseElement();
                        builder.OpenElement(61, "td");
                        builder.AddAttribute(62, "style", "vertical-align: top; padding: 0.4em 0 0 0;");
                        builder.AddContent(63, step.Description);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // Closing row with the Add Macro button, shown even when the macro array is empty.
            builder.OpenElement(70, "tr");
            builder.OpenElement(71, "td");
            builder.AddAttribute(72, "style", "padding: 0;");
            builder.OpenElement(73, "div");
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "class", "btn btn-edit-macro");
            builder.AddAttribute(76, "style", "margin-top: 2em;");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => addMacro()));
            builder.AddContent(78, "Add Macro");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// True only when ids is non-null and contains id. A null id matches only if the list
        /// itself holds a null entry.
        /// </summary>
        private static bool isKnownId(List<string>? ids, string? id)
        {
            return ids != null && ids.Any(i => i == id);
        }

        /// <summary>
        /// Label for an output option, looked up through the automation. It can be null when the
        /// automation does not know the id.
        /// </summary>
        private string? outputName(string outputId)
        {
            return automation?.DisplayNameByOutputId(outputId);
        }

        /// <summary>
        /// Runs before the async setup, so automation and the placeholder selection are ready for
        /// the first render even while the browse calls are still pending.
        /// </summary>
        protected override void OnInitialized()
        {
            automation = RoonExtensionProvider.Inst.Automation;
            editNextStep = "sel_step_select";
        }

        /// <summary>
        /// Loads radio titles, playlist titles and playlist action names from the core. Each list
        /// stays null if its browse call returns nothing, which disables the matching step types.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // With no connection no browse is attempted, so all three lists stay null for the life
            // of this component.
            if (!RoonExtensionProvider.Inst.IsConnected)
                return;

            // PopAll starts the internet_radio hierarchy from its root. The item titles become the
            // radio sources offered in Play Radio steps.
            var radioResult = await RoonExtensionProvider.Inst.Automation.Browse().BrowseAndLoad(new RoonApiLib.RoonApiBrowse.BrowseOptions
            {
                Hierarchy = "internet_radio",
                PopAll = true
            });
            if (radioResult?.Items != null && radioResult.Items.Length > 0)
            {
                radios = radioResult.Items.Select(i => i.Title).ToList();
            }

            // Playlists are loaded the same way. Their titles become the sources for Play Playlist
            // steps.
            var playlistResult = await RoonExtensionProvider.Inst.Automation.Browse().BrowseAndLoad(new RoonApiLib.RoonApiBrowse.BrowseOptions
            {
                Hierarchy = "playlists",
                PopAll = true
            });
            if (playlistResult?.Items != null && playlistResult.Items.Length > 0)
            {
                playlists = playlistResult.Items.Select(i => i.Title).ToList();

                // Opens the first playlist, then its first item, to reach the action menu the core
                // offers. The actions read there are used for every playlist.
                var playlistItemResult = await RoonExtensionProvider.Inst.Automation.Browse().BrowseAndLoad(new RoonApiLib.RoonApiBrowse.BrowseOptions
                {
                    Hierarchy = "playlists",
                    ItemKey = playlistResult.Items[0].ItemKey
                });
                if (playlistItemResult?.Items != null && playlistItemResult.Items.Length > 0)
                {
                    var actionResult = await RoonExtensionProvider.Inst.Automation.Browse().BrowseAndLoad(new RoonApiLib.RoonApiBrowse.BrowseOptions
                    {
                        Hierarchy = "playlists",
                        ItemKey = playlistItemResult.Items[0].ItemKey
                    });

                    if (actionResult?.Items != null && actionResult.Items.Length > 0)
                    {
                        playlistActions = actionResult.Items.Select(i => i.Title).ToList();
                        // "Start Radio" is removed from the offered actions, so it never becomes a
                        // default or a dropdown choice.
                        playlistActions.Remove("Start Radio");
                    }
                }
            }
        }

        /// <summary>
        /// Finds the macro by Id and flips its Expanded flag. An unknown Id does nothing.
        /// </summary>
        private void toggleMacro(string? macroId)
        {
            if (automation == null)
                return;
            if (automation.Macros == null)
                return;

            // Matching by Id means that, if two macros share an Id, only the first is toggled.
            var macro = automation.Macros.FirstOrDefault(m => m.Id == macroId);
            if (macro != null)
            {
                macro.Expanded = !macro.Expanded;
            }
        }

        /// <summary>
        /// Starts editing a new, unsaved macro with no steps and a null Id. The macro is added to
        /// the automation only when saveMacro succeeds.
        /// </summary>
        private void addMacro()
        {
            if (automation == null)
                return;
            if (automation.Macros == null)
                return;

            // In the trial version, adding is refused once three or more macros exist. For
            // example, with 3 macros an alert shows and the editor does not open.
            if (RoonExtensionProvider.Inst.IsTrialVersion && automation.Macros.Length >= 3)
            {
                JsRuntime.InvokeVoidAsync("alert", "\nPlease support development before adding more macros (see About page).\n\nThank you!");
                return;
            }

            // An empty step array gives _editMacro something to copy. The null Id marks the macro
            // as new for the Delete button and for saveMacro.
            var macro = new Macro
            {
                Steps = new MacroStep[0]
            };
            _editMacro(macro);
        }

        /// <summary>
        /// Opens the editor for an existing macro found by Id. A trial version refuses macros the
        /// automation marks as disabled.
        /// </summary>
        private void editMacroById(string? macroId)
        {
            if (automation == null)
                return;
            if (automation.Macros == null)
                return;

            // The trial check runs before the lookup, so an unknown Id in trial mode is still
            // checked against IsMacroDisabled first.
            if (RoonExtensionProvider.Inst.IsTrialVersion && automation.IsMacroDisabled(macroId))
            {
                JsRuntime.InvokeVoidAsync("alert", "\nPlease support development before editing this macro (see About page).\n\nThank you!");
                return;
            }

            var macro = automation.Macros.FirstOrDefault(m => m.Id == macroId);
            if (macro != null)
            {
                _editMacro(macro);
            }
        }

        /// <summary>
        /// Prepares editor state: it snapshots output ids, deep-copies the steps, and sets the
        /// title. Assigning editMacro last switches BuildRenderTree into editor mode.
        /// </summary>
        private void _editMacro(Macro macro)
        {
            if (automation == null)
                return;
            if (automation.Macros == null)
                return;

            // Output lists are captured once here. Outputs that appear or vanish later are not
            // reflected until the editor is reopened.
            var outputs = automation.Transport().Outputs;
            // Volume-capable means the output has a volume with a type other than "incremental",
            // Min below Max, and a positive Step. These are the conditions saveMacro's clamping
            // and rounding rely on.
            editOutputVolumeIds = outputs
                .Where(o => o.Volume != null 
                && o.Volume.Type != null
                && o.Volume.Type != "incremental" 
                && o.Volume.Min < o.Volume.Max
                && o.Volume.Step > 0)
                .Select(o => o.OutputId).ToList();

            editOutputIds = outputs.Select(o => o.OutputId).ToList();

            if (macro.Steps != null)
            {
                // A JSON round trip builds new step objects, so edits in the editor do not touch
                // macro.Steps until Save assigns the copy back.
                this.editMacroSteps = JsonConvert.DeserializeObject<MacroStep[]>(JsonConvert.SerializeObject(macro.Steps))?.ToList();
            }
            // Falls back to an empty list when the macro had no steps or the copy came back null,
            // so the editor always has a list to add to.
            if (this.editMacroSteps == null)
                this.editMacroSteps = new List<MacroStep>();

            // The editor starts from the macro's DisplayName. Changes reach the automation only
            // through SetDisplayNameByMacroId on save.
            editMacroTitle = macro.DisplayName;
            editMacro = macro;
        }

        /// <summary>
        /// Checks the working copy, normalises volume values against their outputs, then stores the
        /// macro, or deletes it when an existing macro was left with no steps. Any failed check
        /// returns silently and leaves the editor open.
        /// </summary>
        private void saveMacro()
        {
            if (automation == null)
                return;
            if (editMacro == null)
                return;
            // An empty or null title blocks the save.
            if (editMacroTitle == null || editMacroTitle.Length == 0)
                return;
            if (editMacroSteps == null)
                return;
            // A new macro with no steps is never created; Save simply does nothing.
            if (editMacroSteps.Count == 0 && editMacro.Id == null)
                return;

            // Adjustments below change the working copy in place. Only the three step types named
            // here are checked.
            foreach (var step in editMacroSteps)
            {
                if (step.Volume != null)
                {
                    var output = automation.Transport().OutputByOutputId(step.Volume.OutputId);
                    if (output != null)
                    {
                        // Clamps the absolute volume into [Min, Max], treating null as Min.
                        // Example: Min −64, Max 0, value 5 gives Max(5, −64) = 5, then Min(5, 0) =
                        // 0.
                        step.Volume.Value = Math.Max(step.Volume.Value ?? output.Volume!.Min, output.Volume!.Min);
                        step.Volume.Value = Math.Min(step.Volume.Value ?? output.Volume!.Min, output.Volume!.Max);
                        // Rounds to a multiple of Step, half away from zero, because the int cast
                        // truncates toward zero. Example: step 0.5, value −12.3 gives −24.6 − 0.5
                        // = −25.1, truncated to −25, times 0.5 = −12.5. Value 7.3 with step 1
                        // gives 7.8, truncated to 7.
                        if (step.Volume.Value >= 0)
                        {
                            step.Volume.Value = (int)(step.Volume.Value / output.Volume!.Step + 0.5) * output.Volume!.Step;
                        }
                        else
                        {
                            step.Volume.Value = (int)(step.Volume.Value / output.Volume!.Step - 0.5) * output.Volume!.Step;
                        }
                    }
                }
                else if (step.VolumeRelative != null)
                {
                    // A relative step with no change, null or 0, blocks the whole save.
                    if (step.VolumeRelative.Value == null || step.VolumeRelative.Value == 0)
                        return;
                    var output = automation.Transport().OutputByOutputId(step.VolumeRelative.OutputId);
                    if (output != null)
                    {
                        // Relative changes are rounded to the output's Step the same way but not
                        // clamped. Example: step 1, −2.6 gives −3.1, truncated to −3.
                        if (step.VolumeRelative.Value >= 0)
                        {
                            step.VolumeRelative.Value = (int)(step.VolumeRelative.Value / output.Volume!.Step + 0.5) * output.Volume!.Step;
                        }
                        else
                        {
                            step.VolumeRelative.Value = (int)(step.VolumeRelative.Value / output.Volume!.Step - 0.5) * output.Volume!.Step;
                        }
                    }
                }
                else if (step.PlayTag != null && string.IsNullOrEmpty(step.PlayTag.Tag))
                {
                    // A Play Tag step with an empty tag blocks the whole save.
                    return;
                }
            }

            // Reaching here with zero steps means an existing macro had all its steps removed, so
            // saving deletes it.
            if (editMacroSteps.Count == 0)
            {
                automation.DeleteMacro(editMacro);
            }
            else
            {
                // A new macro gets a fresh GUID Id and is registered with the automation before
                // its steps and name are set on it.
                if (editMacro.Id == null)
                {
                    editMacro.Id = Guid.NewGuid().ToString();
                    automation.AddMacro(editMacro, false);
                }
                // Replaces the macro's steps with the edited copy, so deleted, added and reordered
                // steps all take effect at once.
                editMacro.Steps = editMacroSteps.ToArray();
                // The title is stored trimmed and keyed by macro Id in the automation, not on the
                // macro object here.
                automation.SetDisplayNameByMacroId(editMacro.Id, editMacroTitle.Trim());
            }

            // Clearing editor state returns the page to the list view after a successful save.
            cancelEditMacro();
        }

        /// <summary>
        /// Removes the edited macro from the automation and leaves the editor. The button is
        /// rendered only for macros that already have an Id.
        /// </summary>
        private void deleteMacro()
        {
            if (automation == null)
                return;
            if (editMacro == null)
                return;

            automation.DeleteMacro(editMacro);

            cancelEditMacro();
        }

        /// <summary>
        /// Drops all working state without writing anything back. Setting editMacro to null
        /// switches the next render to the list view.
        /// </summary>
        private void cancelEditMacro()
        {
            editOutputVolumeIds = null;
            editOutputIds = null;
            editMacroSteps = null;
            editMacroTitle = null;
            editMacro = null;
            // Restores the selector placeholder, so the next editor session starts with no step
            // type chosen.
            editNextStep = "sel_step_select";
        }

        /// <summary>
        /// Removes the given step object from the working list. Nothing is written to the macro
        /// until Save.
        /// </summary>
        private void deleteMacroStep(MacroStep? step)
        {
            if (editMacroSteps != null && step != null)
                editMacroSteps.Remove(step);
        }

        /// <summary>
        /// Appends a step of the type chosen in the selector, with defaults: the first known output
        /// and, where needed, the first radio, playlist or action. If the required list is missing
        /// or too short, nothing is added.
        /// </summary>
        private void addMacroStep()
        {
            if (editNextStep == null)
                return;
            if (editMacroSteps == null)
                return;

            // The placeholder value means no type was chosen, so the selector is left as it is.
            if (editNextStep == "sel_step_select")
                return;

            // New waits start at 0 s and 0 ms, which the seconds and milliseconds inputs then
            // edit.
            if (editNextStep == "sel_step_wait")
            {
                editMacroSteps.Add(new MacroStep { Wait = new MacroStepWait { 
                    DelaySeconds = 0, DelayMilliSeconds = 0 
                } });
            }
            else if (editNextStep == "sel_step_volume")
            {
                // Volume steps default to the first volume-capable output with value 0. saveMacro
                // later clamps 0 into that output's range.
                if (editOutputVolumeIds != null && editOutputVolumeIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        Volume = new MacroStepVolume { OutputId = editOutputVolumeIds.First(), Value = 0 }
                    });
                }
            }
            else if (editNextStep == "sel_step_volume_relative")
            {
                if (editOutputVolumeIds != null && editOutputVolumeIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        VolumeRelative = new MacroStepVolumeRelative { OutputId = editOutputVolumeIds.First(), Value = 0, DurationSeconds = 0 }
                    });
                }
            }
            else if (editNextStep == "sel_step_play")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        Play = new MacroStepPlay { OutputId = editOutputIds.First() }
                    });
                }
            }
            else if (editNextStep == "sel_step_pause")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        Pause = new MacroStepPause { OutputId = editOutputIds.First() }
                    });
                }
            }
            else if (editNextStep == "sel_step_playpause")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        PlayPause = new MacroStepPlayPause { OutputId = editOutputIds.First() }
                    });
                }
            }
            else if (editNextStep == "sel_step_next")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        Next = new MacroStepNext { OutputId = editOutputIds.First() }
                    });
                }
            }
            else if (editNextStep == "sel_step_previous")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        Previous = new MacroStepPrevious { OutputId = editOutputIds.First() }
                    });
                }
            }
            else if (editNextStep == "sel_step_stop")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        Stop = new MacroStepStop { OutputId = editOutputIds.First() }
                    });
                }
            }
            else if (editNextStep == "sel_step_standby")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        Standby = new MacroStepStandby { OutputId = editOutputIds.First() }
                    });
                }
            }
            else if (editNextStep == "sel_step_play_queue")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        PlayQueue = new MacroStepPlayQueue { OutputId = editOutputIds.First() }
                    });
                }
            }
            else if (editNextStep == "sel_step_play_radio")
            {
                // Play Radio needs at least one output and one loaded radio title, and defaults to
                // the first of each.
                if (editOutputIds != null && editOutputIds.Count > 0 && radios != null && radios.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        PlayRadio = new MacroStepPlayRadio { OutputId = editOutputIds.First(), Source = radios.First() }
                    });
                }
            }
            else if (editNextStep == "sel_step_play_playlist")
            {
                // Play Playlist needs an output, a playlist and an action, and defaults to the
                // first of each list.
                if (editOutputIds != null && editOutputIds.Count > 0 
                    && playlists != null && playlists.Count > 0 
                    && playlistActions != null && playlistActions.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        PlayPlaylist = new MacroStepPlayPlaylist { 
                            OutputId = editOutputIds.First(), 
                            Source = playlists.First(),
                            Action = playlistActions.First()
                        }
                    });
                }
            }
            else if (editNextStep == "sel_step_play_tag")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        PlayTag = new MacroStepPlayTag { OutputId = editOutputIds.First(), Tag = "" }
                    });
                }
            }
            else if (editNextStep == "sel_group_outputs")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        GroupOutputs = new MacroStepGroupOutputs { 
                            OutputId = editOutputIds.First(),
                            OutputIdOther = outputIdAll
                        }
                    });
                }
            }
            else if (editNextStep == "sel_ungroup_outputs")
            {
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        UngroupOutputs = new MacroStepUngroupOutputs { 
                            OutputId = editOutputIds.First(),
                            All = false
                        }
                    });
                }
            }
            else if (editNextStep == "sel_step_transferzone")
            {
                // Transfer needs two distinct outputs, so it defaults to the first as source and
                // the second as destination, and is skipped with fewer than two.
                if (editOutputIds != null && editOutputIds.Count >= 2)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        TransferZone = new MacroStepTransferZone { 
                            OutputIdFrom = editOutputIds.ElementAt(0), OutputIdTo = editOutputIds.ElementAt(1)
                        }
                    });
                }
            }
            else if (editNextStep == "sel_step_roon_radio")
            {
                // Roon Radio steps default to the first output with TurnOn set. renderStepSettings
                // has no editor for them, so they show only their description.
                if (editOutputIds != null && editOutputIds.Count > 0)
                {
                    editMacroSteps.Add(new MacroStep
                    {
                        RoonRadio = new MacroStepRoonRadio { 
                            OutputId = editOutputIds.First(),
                            TurnOn = true
                        }
                    });
                }
            }

            // Reset after every attempt, whether or not a step was added, so the selector shows
            // the placeholder again.
            editNextStep = "sel_step_select";
        }
    }
}
