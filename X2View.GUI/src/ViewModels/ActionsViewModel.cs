using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using X2View.Domain.InstrumentCommunication;
using X2View.GUI.Dialogs;
using X2View.GUI.Utilities;
using X2View.Language;
using X2View.Domain.Utilities;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Application = System.Windows.Application;

namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// X-FEP8345500 - Controls the sensor action functionality
    /// which consist on the exposure button and the zero adjust button
    /// </summary>
    public sealed class ActionsViewModel : ViewModelBase
    {
        private readonly IInstrumentController instrumentController;
        private readonly ICommand doSensorActionCommand;
        private readonly ICommand zeroAdjustCommand;


        /// <summary>
        /// The current state of the Action button
        /// </summary>
        public enum ActionState
        {
            Action = 0,
            Record = 1,
            Stop = 2,
            Auto = 3,
            Disabled = 4
        };

        /// <summary>
        /// Holds the current state of the action button. Action/Record/Stop.
        /// </summary>
        private ActionState currentActionState = ActionState.Action;


        /// <summary>
        /// Actions control constructor. Registers the instrument controller delegate
        /// </summary>
        /// <param name="iController">The instrument controller</param>
        public ActionsViewModel(IInstrumentController iController)
        {
            instrumentController = iController;

            CurrentActionState = ActionState.Action;

            doSensorActionCommand = new RelayCommand(DoSensorActionExecuted, DoSensorActionCanExecute);
            zeroAdjustCommand = new RelayCommand(ZeroAdjustExecuted);

            OnPropertyChanged("ActionsEnabled");
            instrumentController.PropertyChanged += InstrumentControllerPropertyChanged;
            instrumentController.SurveyModeChanged += InstrumentControllerOnSurveyModeChanged;
        }

        private void InstrumentControllerOnSurveyModeChanged(SurveyModeChangedArgs surveyModeChangedArgs)
        {
            // Manual trigger offers Start only while the survey is Idle, and Stop while it
            // measures, as the base unit accepts them. Auto shows Auto, which the command does
            // nothing for. Any other trigger mode disables the button.
            if (surveyModeChangedArgs.SurveyMode.TrigMode == SurveyTrigMode.Manual)
            {
                CurrentActionState = (surveyModeChangedArgs.SurveyMode.State == SurveyState.Idle) ? ActionState.Record : ActionState.Stop;
            }
            else if (surveyModeChangedArgs.SurveyMode.TrigMode == SurveyTrigMode.Auto)
            {
                CurrentActionState = ActionState.Auto;
            }
            else CurrentActionState = ActionState.Disabled;
            // Zero adjust depends on the survey measure state, which the action state setter does
            // not announce.
            OnPropertyChanged("ZeroAdjustEnabled");
            OnPropertyChanged("ActionsEnabled");
        }

        /// <summary>
        /// It is triggered when the instrument controller properties changes.
        /// </summary>
        private void InstrumentControllerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only probe status changes can move the button between store, survey and auto states;
            // any other controller property is ignored here.
            if (!e.PropertyName.Equals("ProbeStatus"))
                return;

            // Captured before the loop because every assignment below overwrites
            // currentActionState; the survey branch must compare against the state on entry, not
            // the one set by an earlier probe.
            var oldState = currentActionState;

            // With no probes the loop below does nothing, so the button falls back to storing a
            // measurement.
            if(instrumentController.ProbeStatus.Count == 0)
                CurrentActionState = ActionState.Action;

            // Each probe overwrites the state, so the last probe in the list decides the result;
            // an X2 (Continuous) probe early in the list can be overridden by a later one.
            foreach (var probeStatus in instrumentController.ProbeStatus)
            {
                if (probeStatus.Type == ProbeStatus.ProbeType.Continuous)
                {
                    CurrentActionState = ActionState.Action;
                }
                else if (instrumentController.IsConnectedToSurvey)
                {
                    // A survey state that is already Record, Stop, Auto or Disabled is left alone,
                    // since it came from a survey mode change; only a button still in Action is
                    // moved onto the survey mode here.
                    if (oldState != ActionState.Action)
                    {
                        continue;
                    }
                    var surveyMode = instrumentController.CurrentSurveyMode;
                    // No survey mode known yet: the state is left unchanged until
                    // SurveyModeChanged arrives.
                    if (surveyMode == null)
                    {
                        continue;
                    }

                    // Auto shows Auto whatever the survey state; otherwise Idle offers
                    // Start and any other state offers Stop.
                    CurrentActionState = surveyMode.TrigMode == SurveyTrigMode.Auto
                                             ? ActionState.Auto
                                             : (surveyMode.State == SurveyState.Idle)
                                                   ? ActionState.Record
                                                   : ActionState.Stop;
                }
                else CurrentActionState = ActionState.Action;
            }

            // Raised again even when the setter never ran, because SensorReady and ActionsEnabled
            // depend on probe states that may have changed without a new action state.
            OnPropertyChanged("ActionsEnabled");
            OnPropertyChanged("ZeroAdjustEnabled");
            OnPropertyChanged("SensorReady");
            OnPropertyChanged("ActionImage");
            OnPropertyChanged("UseRedStyle");
            OnPropertyChanged("ShowActionImage");
            OnPropertyChanged("ActionText");
            OnPropertyChanged("ToolTip");
            OnPropertyChanged("ControlEnabled");
            OnPropertyChanged("ShouldShowZeroAdjustmentButton");
        }


        /// <summary>
        /// Bind for the DoSensorAction property.
        /// </summary>
        public ICommand DoSensorAction
        {
            get 
            { 
                return doSensorActionCommand; 
            }
        }

        /// <summary>
        /// It is triggered by the DoSensorAction property to start or stop a survey.
        /// </summary>
        /// <param name="o">object</param>
        private void DoSensorActionExecuted(object o)
        {
            try
            {
            // Auto and Disabled have no case, so pressing the button in those states does nothing.
            switch (CurrentActionState)
            {
                case ActionState.Action:
                    instrumentController.StoreMeasurement();
                    break;
                case ActionState.Record:
                    instrumentController.StartSurvey();
                    break;
                case ActionState.Stop:
                    instrumentController.StopSurvey();
                    break;
                }
            }
            catch (System.IO.IOException ex)
            {
                // A failed store has its own message; a failed survey start or stop shows the
                // error's message under the button's text.
                if(CurrentActionState == ActionState.Action)
                {
                    DialogManager.ShowCustomMessageBox(Strings.ActionControl_ErrorMessage, Strings.ActionControl_Button_StoreMeasurement, MessageBoxButtons.OK);
                }
                else DialogManager.ShowCustomMessageBox(ex.Message, ActionText, MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Checks if the Action command can execute.
        /// </summary>
        /// <param name="o">The object.</param>
        /// <returns>Always true.</returns>
        private static bool DoSensorActionCanExecute(object o)
        {
            return true;
        }


        /// <summary>
        /// Zero adjust command on the actionControl.
        /// </summary>
        public ICommand ZeroAdjust
        {
            get
            {
                return zeroAdjustCommand;
            }
        }

        /// <summary>
        /// It is triggered by the ZeroAdjust property. Executes a zero ajustment on the instrument controller.
        /// </summary>
        /// <param name="o">The object.</param>
        private void ZeroAdjustExecuted(object o)
        {
            // Modal dialog; the selection is read only after it closes.
            var dialog = new ZeroAdjustDialog(Application.Current.MainWindow);
            dialog.ShowDialog();

            try
            {
                switch (dialog.DialogSelection)
                {
                    // Closing the dialog without a choice leaves the selection at None and is
                    // handled like Cancel.
                    case ZeroAdjustSelection.None:  // fall trough on pressing "x"
                    case ZeroAdjustSelection.Cancel:
                        return;
                    case ZeroAdjustSelection.ZeroAdjust:
                        instrumentController.ZeroAdjust();
                        break;
                    case ZeroAdjustSelection.ZeroReset:
                        instrumentController.ZeroReset();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure of zero adjust or zero reset is shown with its own message instead
                // of propagating to the UI thread.
                DialogManager.ShowCustomMessageBox(ex.Message, MessageBoxButtons.OK, null);
            }
        }


        /// <summary>
        /// True if any sensor is connected.
        /// </summary>
        public bool ControlEnabled
        {
            get
            {
                // An X2 (Continuous) probe enables the control on its own; otherwise it depends on a survey
                // connection.
                foreach (ProbeStatus probe_status in instrumentController.ProbeStatus)
                {
                    if (probe_status.Type == ProbeStatus.ProbeType.Continuous)
                        return true;
                }
                return instrumentController.IsConnectedToSurvey;
            }
        }

        /// <summary>
        /// True if the actions (DoSensorAction and ZeroAdjustment) are available.
        /// </summary>
        public bool ActionsEnabled
        {
            get
            {
                // A recording or busy probe disables everything, even with an X2 probe connected.
                if (!SensorReady)
                    return false;

                foreach (ProbeStatus probe_status in instrumentController.ProbeStatus)
                {
                    if (probe_status.Type == ProbeStatus.ProbeType.Continuous)
                        return true;
                }

                // For a survey connection only Start and Stop are pressable; Auto and Disabled
                // leave the button disabled.
                return instrumentController.IsConnectedToSurvey && (CurrentActionState == ActionState.Record || CurrentActionState == ActionState.Stop);
            }
        }

        /// <summary>
        /// True if the zeroAdjustment is available.
        /// </summary>
        public bool ZeroAdjustEnabled
        {
            get
            {
                // Zero adjust applies only to a survey instrument and is blocked while a survey
                // measurement is running.
                if (!instrumentController.IsConnectedToSurvey) 
                    return false;
                return !instrumentController.IsSurveyMeasureOngoing; // FEP8345500 and FEP8345550 - Do not allow zero adjustment whilst exposing
            }
        }

        /// <summary>
        /// True if the controller is in a ready state.
        /// Contitions: not busy and not recording.
        /// </summary>
        public bool SensorReady
        {
            get
            {
                foreach (ProbeStatus probeStatus in instrumentController.ProbeStatus)
                {
                    // Any single probe that is not ready (recording or busy) makes the whole sensor
                    // not ready; an empty probe list counts as ready.
                    if (probeStatus.State == ProbeStatus.ProbeState.NotReady)
                        return false;
                }
                return true;
            }
        }



        /// <summary>
        /// Currens status of the action button.
        /// </summary>
        public ActionState CurrentActionState
        {
            get
            {
                return currentActionState;
            }
            private set
            {
                // No equality check: every assignment raises all dependent notifications, even
                // when the state is unchanged.
                currentActionState = value;
                OnPropertyChanged("CurrentActionState");
                OnPropertyChanged("ActionsEnabled");
                OnPropertyChanged("ActionImage");
                OnPropertyChanged("UseRedStyle");
                OnPropertyChanged("ShowActionImage");
                OnPropertyChanged("ActionText");
                OnPropertyChanged("ToolTip");
            }
        }

        /// <summary>
        /// Image to be shown based on the state of the action button.
        /// </summary>
        public BitmapImage ActionImage
        {
            get
            {
                string uri;
                switch (CurrentActionState)
                {
                    case ActionState.Action:
                        // Relative URI, resolved against the base of the binding context; only the
                        // Action state has an image.
                        uri = "../../Resources/light_action_icon.png";
                        break;
                    default:
                        uri = null;
                        break;
                }

                // A new BitmapImage is created on each read, so every notification reloads the
                // file.
                return (uri == null) ? null : new BitmapImage(new Uri(uri, UriKind.RelativeOrAbsolute));
            }
        }

        /// <summary>
        /// Indicates if the action button should show the image.
        /// </summary>
        public bool ShowActionImage
        {
            // Keeps the image visibility in step with ActionImage: shown only in the Action state.
            get { return ActionImage != null; }
        }

        /// <summary>
        /// The text bind of the action button to be shown based on the status.
        /// </summary>
        public string ActionText
        {
            get
            {
                switch (CurrentActionState)
                {
                    case ActionState.Action:
                        return Strings.ActionControl_Button_StoreMeasurement;
                    case ActionState.Record:
                        return Strings.ActionControl_Button_Start;
                    case ActionState.Stop:
                        return Strings.ActionControl_Button_Stop;
                    case ActionState.Auto:
                        return Strings.ActionControl_Button_Auto;
                    default:
                        // Disabled shows no text.
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// The tooltip of the action button based on the status
        /// </summary>
        public string ToolTip
        {
            get
            {
                switch (CurrentActionState)
                {
                    case ActionState.Action:
                        return Strings.ActionControl_Button_Tooltip;
                    case ActionState.Record:
                        return Strings.ActionControl_Button_Tooltip_StartRecord;
                    case ActionState.Stop:
                        return Strings.ActionControl_Button_Tooltip_StopRecord;
                    // Auto and Disabled show no tooltip.
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// It tells if the zero adjustment mechanism should be shown.
        /// </summary>
        public bool ShouldShowZeroAdjustmentButton
        {
            get
            {
                return instrumentController.IsConnectedToSurvey;
            }
        }

        /// <summary>
        /// Tells that the action button should use red style.
        /// </summary>
        public bool UseRedStyle
        {
            // Red marks the state in which pressing the button stops a running survey.
            get { return CurrentActionState == ActionState.Stop; }
        }
    }
}
