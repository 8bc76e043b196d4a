using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Windows.Forms;

using HERO_VirtualDrv;
using JalmeZa;
using HERO_UnitText;

namespace JalmeZa
{
    /// <summary>
    /// Interfaccia degli eventi (COM/automazione) della classe SHDDispenser.
    /// </summary>
    [Guid("6BD21146-DF8C-55A6-8F66-687F7726FA71")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ComSHDDispenserEvents
    {
        /// <summary>
        /// Events are raised to COM clients through IDispatch, so the method names are the contract
        /// that clients bind to by name.
        /// </summary>
        void SlaveConnectionChanged(object sender, SlaveConnectionChangedEventArgs e);

        void DispenserModeChanged(object sender, DispenserModeChangedEventArgs e);

        void StatusRefreshed(object sender, StatusRefreshedEventArgs e);

        void SteadyWeightRequest(object sender, SteadyWeightRequestEventArgs e);

        /// <summary>
        /// Reuses the steady-weight argument type, so clients handle tare requests the same way as
        /// weight requests.
        /// </summary>
        void TareScaleRequest(object sender, SteadyWeightRequestEventArgs e);

        void OverDispensed(object sender, OverDispensedEventArgs e);

        void ConfirmRequest(object sender, ConfirmRequestEventArgs e);
    }

    /// <summary>
    /// Interfaccia (COM/automazione) della classe SHDDispenser.
    /// </summary>
    /// 
    [Guid("DAA4976b-45d3-4cc5-bc0b-e674F4C3C83f")]
    public interface ComSHDDispenserInterface
    {
        #region Properties
        #region Read Only
        #region Public properties

        /// <summary>
        /// Restituisce la diagnostica del protocollo di comunicazione del singolo dispenser.
        /// </summary>
        SPDiagnostic CommunicationDiagnostic { get; }


        /// <summary>
        /// Restituisce i parametri di risposta al comando per la richiesta della versione della scheda.
        /// </summary>
        SHDGetVersionResult BoardVersion { get; }

        /// <summary>
        /// Restituisce la classe per gestire l'invio dei comandi al driver.
        /// </summary>
        SHDBoardCmdDrv BoardCmdDrv { get; }

        /// <summary>
        /// Mode Può essere
        ///					  - Normal
        ///					  - LoadSetupOnly 
        /// </summary>
        E_DispenserMode Mode { get; set; }

        /// <summary>
        /// Indica se la scheda è in modalità di simulazione (non scrive nulla sulla seriale)
        /// </summary>
        bool DemoMode { get; }

        /// <summary>
        /// Oggetto risultato della richiesta Status.
        /// </summary>
        SHDGetStatusResult Status { get; }

        /// <summary>
        /// Proprietà per la gestione dell'agitazione automatica.
        /// </summary>
        CmdAutomaticAgitationArgs Agitation { get; }

        /// <summary>
        /// Proprietà per la gestione dei comandi manuali.
        /// </summary>
        CmdManualCommandsArgs ManualCommands { get; }

        /// <summary>
        /// Oggetto di tipo DispensingFormula. Fa riferimento alla formula in lavorazione.
        /// </summary>
        DispensingFormula ActualFormula { get; }

        /// <summary>
        /// Indica l'ordinamento effettuato alle componenti della formula
        /// (Ridondanza necessaria per mantenerne memoria nella classe stessa una volta memorizzata nel file della formula)
        /// </summary>
        E_SortingMode FormulationSortingMode { get; set; }

        /// <summary>
        /// restituisce la collezione che indica i canister configurati
        /// </summary>
        CanisterList Canisters { get; }

        #endregion
        #endregion
        #region Read and write
        #region Public propeties

        /// <summary>
        /// Valore in percentuale che limita la velocità massima di dispensazione del dispenser.
        /// </summary>
        double MaxDispensingSpeedPerc { get; set; }

        /// <summary>
        /// Valore in percentuale che limita la velocità massima del dispenser.
        /// </summary>
        double MaxSpeedPerc { get; set; }

        /// <summary>
        /// Valore in percentuale della velocità minima del dispenser.
        /// </summary>
        double MinSpeedPerc { get; set; }

        /// <summary>
        /// Tempo in ms da aspettare dopo l'inizializzazione.
        /// </summary>
        int InitRecTime { get; set; }

        /// <summary>
        /// Un oggetto di tipo SHDCalibrationDataList che contiene i dati di calibrazione
        /// di ciascun circuito.
        /// </summary>
        SHDCalibrationDataList Calibration { get; }

        /// <summary>
        /// Percorso contenente i dati di calibrazione.
        /// </summary>
        string DataPath { get; set; }

        /// <summary>
        /// Percorso in cui verrà creato il file di diagnostica.
        /// </summary>
        string DiagnosticLogPath { get; set; }

        /// <summary>
        /// Tempo di attesa dopo l'apertura e chiusura del bicchiere.
        /// </summary>
        int ClosingCupWaitingTime { get; set; }

        /// <summary>
        /// la porta COM attualmente attiva
        /// </summary>
        int ComPortNumber { get; }

        /// <summary>
        /// Numero di tentativi di inizializzazione della scheda dispenser prima di dichiarare fallito un singolo dispenser, da 1 a 10
        /// </summary>
        int BoardInitializationCounter { get; set; }

        /// <summary>
        /// Numero di minuti che i dati sulle dispensazioni combait  vengono mantenuti in memoria
        /// </summary>
        int KeepCombinedMinutes { get; set; }

        /// <summary>
        /// Proprietà di tipo SHDSettings per la gestione dell'oggetto dei dati di configurazione.
        /// </summary>
        CmdSetupArgs Settings { get; set; }

        /// <summary>
        /// Intervallo in millisecondi fra un invio e l'altro del comando di stato.
        /// </summary>
        int RefreshStatusInterval { get; set; }

        /// <summary>
        /// indica se si deve gestire le ricariche dei canister
        /// </summary>
        bool ManageCanisters { get; set; }

        /// <summary>
        /// numero dei canister configurabili per l'apparecchiatura
        /// </summary>
        int NumberOfCanisters { get; set; }
        #endregion
        #endregion
        #endregion
        #region Methods
        #region public methods

        /// <summary>
        /// Comando Get Free Running Counter
        /// </summary>
        /// <returns></returns>
        SHDGetFreeRunningCounterResult GetFreeRunningCounter();
        
        /// <summary>
        /// Comando per Reset del contatore
        /// </summary>
        /// <returns></returns>
        SHDCmdResult ResetFreeRunningCounter();

        /// <summary>
        /// In base al parametro ExtCanisterFullParam, applica o meno la resistenza d pullup
        /// sul filo di pressione e ritorna true se lo stato è stabile
        /// </summary>
        /// <returns></returns>
        bool ControlForExtCanisterFull();

        /// <summary>
        /// Permette di mostrare il dialog relativo alle impostazioni avanzate
        /// </summary>
        void ShowAdvancedSettings();


        /// <summary>
        /// Permette di mostrare il dialog relativo alle impostazioni avanzate
        /// </summary>
        void ShowAdvancedSettings(bool pAllowEditCode);
        
        /// <summary>
        /// Permette di mostrare il dialog relativo ai comandi manuali
        /// </summary>
        void ShowManualCommands();

        /// <summary>
        /// Permette di mostrare il dialog relativo ai comandi manuali
        /// </summary>
        void ShowManualCommands(int pCircuits);

        /// <summary>
        /// Apre la connessione con eventuale autorilevazione della seriale 
        /// </summary>
        bool OpenConnectionWithAutodetect(int pPortNumber, bool pDemoMode);

        /// <summary>
        /// Apre la connessione
        /// </summary>
        bool OpenConnection(int pPortNumber, bool pDemoMode);
        
        /// <summary>
        /// Chiude la connessione.
        /// </summary>

        void CloseConnection();

        /// <summary>
        /// Richiede lo stato e attualizza se necessario il modo di funzionamento del dispenser.
        /// Se il simulatore è attivo, restituisce false.
        /// </summary>
        /// <returns></returns>
        bool RefreshStatus();

        /// <summary>
        /// Ripristina la condizione di allarme.
        /// </summary>
        /// <returns></returns>
        bool RestoreAlarm();
        #endregion
        #region Public comands methods

        /// <summary>
        /// Invio del comando di setup.
        /// </summary>
        /// <returns>Restituisce null in caso di problemi di invio o un messaggio NACK</returns>
        SHDCmdResult WriteSettings();

        /// <summary>
        /// Invio del comando di agitazione automatica.
		/// </summary>
        /// <returns>Restituisce null in caso di problemi di invio o un messaggio NACK</returns>
        SHDCmdResult WriteAgitation();

        /// <summary>
        /// Invio del comando di gestione dei comandi manuali.
		/// </summary>
        /// <returns>Restituisce null in caso di problemi di invio o un messaggio NACK</returns>
        SHDCmdResult WriteManualCommands();

        #endregion


        /// <summary>
        /// Restituisce true se il dispenser è in allarme.
        /// Facoltativamente effettua l'aggiornamento dello stato.
        /// </summary>
        bool IsInAlarm(bool pRefreshStatus);

        /// <summary>
        /// Restituisce true se il dispenser è pronto a dispensare.
        /// Facoltativamente effettua l'aggiornamento dello stato.
        /// </summary>
        bool IsReadyToDispense(bool pRefreshStatus);

        /// <summary>
        /// Cambia il modo di funzionamento del dispenser.
        /// </summary>
        /// <param name="pNewMode">Il modo di funzionamento</param>
        /// <returns></returns>
        bool ChangeMode(E_DispenserMode pNewMode);

        /// <summary>
        /// Abbassa e/o alza il piano.
        /// </summary>
        /// <param name="pMovementType">Il tipo di movimento</param>
        /// <param name="pWaitUntilComplete">se si deve attendere la fine del comando</param>
        /// <returns></returns>
        bool MoveElevator(E_SMSPLiftArg pMovementType, bool pWaitUntilComplete);

        /// <summary>
        /// Effettua un ciclo fino al ritorno alla condizione di StandBy.
        /// </summary>
        /// <returns></returns>
        bool WaitForStandBy();

        /// <summary>
        /// Esegue un WaitForStandBy, attende la lettura stabile del peso
        /// e ritorna il valore del peso stabile.
        /// </summary>
        /// <param name="pArgs">Oggetto contenente i parametri</param>
        /// <returns></returns>
        GetSteadyWeightResult GetSteadyWeight(GetSteadyWeightArgs pArgs);
        
        /// <summary>
        /// Same flow as GetSteadyWeight but used to tare the scale; the result carries the weight
        /// read after taring.
        /// </summary>
        GetSteadyWeightResult TareScale(GetSteadyWeightArgs pArgs);

        /// <summary>
        /// Dispensa una formula
        /// </summary>
        /// <param name="pFormula"></param>
        /// <returns>null se ci sono stati problemi nello svolgimento della formula (sicuramente causa timeout)</returns>
        DispensingFormulaReport DispenseFormula(DispensingFormula pFormula);

        /// <summary>
        /// Ritorna l'oggetto con i dati di calibrazione gravimetrici del circuito
        /// specificato
        /// </summary>
        /// <param name="pFormulaComp"></param>
        /// <returns></returns>
        SHDGetGravimetricCalibrationResult GetGravimetricCalibration(DispensingFormulaComp pFormulaComp);

        /// <summary>
        /// Ritorna l'oggetto con i dati di calibrazione volumetrici del circuito
        /// specificato
        /// </summary>
        /// <param name="pFormulaComp"></param>
        /// <returns></returns>
        SHDGetVolumetricCalibrationResult GetVolumetricCalibration(DispensingFormulaComp pFormulaComp);

        /// <summary>
        /// Interrompe flusso.
        /// </summary>
        /// <returns></returns>
        bool Abort();

        /// <summary>
        /// Checks a formula before dispensing; the result reports whether it can be dispensed.
        /// </summary>
        ControlFormulaResult ControlFormula(DispensingFormula pFormula);

        /// <summary>
        /// Applies the tolerance rules to the components of the formula passed in.
        /// </summary>
        void ManageTolerances(DispensingFormula pFormula);

        /// <summary>
        /// Distrugge l'oggetto rilasciando le connessioni.
        /// </summary>
        void Dispose();
        #endregion
    }
}
