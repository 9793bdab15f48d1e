/*
 * Binds one Dispenser to the simulator window and runs two loops over it. The first is input:
 * radio buttons, the check box, the slider and the buttons write the selected hose, payment
 * method, flow rate, overrun and jump flags into the dispenser. Hose and payment changes are
 * refused while a sale is in process. The second is output: a 300 ms DispatcherTimer started in
 * Window_Loaded copies prices, current amounts, totals and authorization values back into the
 * labels. A Conexxus object made on load with the dispenser's id drives the card reader: keypad
 * entry, the reader prompt, swipes and enable/disable. Closing the window stops the timer and
 * disables that object.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PumpSimulator.Models;
using PumpSimulator.Class;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PumpSimulator
{
    public partial class DispenserWindow : Window
    {
        /// <summary>
        /// Model shown and edited by this window; it is also the DataContext. It is null only when
        /// the parameterless constructor was used, which is why the handlers check it.
        /// </summary>
        Dispenser dispenser;
        /// <summary>
        /// Reader session for this dispenser. It is created once in Window_Loaded with TerminalID
        /// equal to dispenserid, so every id check below compares against the dispenser id.
        /// </summary>
        private Conexxus conexxusObj;
        /// <summary>
        /// Created on first load and reused, so a second Loaded event does not add a second Tick
        /// handler.
        /// </summary>
        private DispatcherTimer? timer;
        /// <summary>
        /// Text last sent to the reader display label; SetReaderDisplayPrompt writes it and
        /// UpdateReaderTextBox reads it.
        /// </summary>
        private string ReaderDisplayMsg = "";

        /// <summary>
        /// Digits typed since the last E or C; they are added only while isKeyEntryEnabled is true.
        /// </summary>
        private string CurrentKeypadEntry = "";
        /// <summary>
        /// Value committed by the E key, for example "20" after pressing Accept Cash, 2, 0, E; the
        /// C key clears it back to empty.
        /// </summary>
        public string LastKeypadEntry = "";
        /// <summary>
        /// Gate for keypad entry: Accept Cash sets it, and a successful E press clears it, so each
        /// prompt accepts one committed value.
        /// </summary>
        public bool isKeyEntryEnabled = false;

        // Dictionary to track open windows by their ID
        private readonly Dictionary<int, DispenserWindow> openDispenserWindows = new Dictionary<int, DispenserWindow>();
        private readonly object dispenserWindowLock = new object();

        /// <summary>
        /// Builds the controls only; no handlers are wired and dispenser stays null, so none of the
        /// logic below runs for this instance.
        /// </summary>
        public DispenserWindow()
        {
            InitializeComponent();
        }

        public DispenserWindow(Dispenser _dispenser )
        {
            InitializeComponent();
            // Handlers are attached before dispenser is assigned; their null checks cover any
            // event raised in between.
            InitializeEventHandlers();
            dispenser = _dispenser;
            this.DataContext = dispenser;
            // The keypad buttons are shown and enabled from the start; whether digits count is
            // decided by isKeyEntryEnabled, not by this call.
            EnableKeypad(true);
            // Keeps the label's initial text as the starting reader message, so a later prompt
            // update has a defined previous value.
            ReaderDisplayMsg = lblReaderDisplay.Content?.ToString() ?? ""; ;
            this.Loaded += Window_Loaded;
            this.Closed += Window_Closed;
        }

        /// <summary>
        /// Every keypad button goes to btnKeyPad_Click and every hose radio goes to
        /// H0_IsCheckedChanged; each handler then works out which control fired from the sender's
        /// Content or Name.
        /// </summary>
        private void InitializeEventHandlers()
        {
            // Wire up all control events to their handlers
            btnAcceptCash.Click += BtnAcceptCash_Click;
            rCash.IsCheckedChanged += rCash_CheckedChanged;
            rCredit.IsCheckedChanged += rCredit_CheckedChanged;
            chkAllowOverrun.IsCheckedChanged += chkAllowOverrun_CheckedChanged;
            btnJumpFinalAmount.Click += BtnJumpFinalAmount_Click;

            // Keypad events
            btnKeyPad0.Click += btnKeyPad_Click;
            btnKeyPad1.Click += btnKeyPad_Click;
            btnKeyPad2.Click += btnKeyPad_Click;
            btnKeyPad3.Click += btnKeyPad_Click;
            btnKeyPad4.Click += btnKeyPad_Click;
            btnKeyPad5.Click += btnKeyPad_Click;
            btnKeyPad6.Click += btnKeyPad_Click;
            btnKeyPad7.Click += btnKeyPad_Click;
            btnKeyPad8.Click += btnKeyPad_Click;
            btnKeyPad9.Click += btnKeyPad_Click;
            btnKeyPadE.Click += btnKeyPad_Click;
            btnKeyPadC.Click += btnKeyPad_Click;

            // Action buttons
            btnStartConexxus.Click += btnStartConexxus_Click;
            btnSwipeCard.Click += btnSwipeCard_Click;
            btnClose.Click += btnClose_Click; // Exit button
            btnOverridePreset.Click += BtnOverridePreset_Click;
            // Slider events
            trackBar1.ValueChanged += Slider_ValueChanged1;

            // Hose selection events
            h0.IsCheckedChanged += H0_IsCheckedChanged;
            h1.IsCheckedChanged += H0_IsCheckedChanged;
            h2.IsCheckedChanged += H0_IsCheckedChanged;
            h3.IsCheckedChanged += H0_IsCheckedChanged;
            h4.IsCheckedChanged += H0_IsCheckedChanged;
            h5.IsCheckedChanged += H0_IsCheckedChanged;
            h6.IsCheckedChanged += H0_IsCheckedChanged;
        }


        /// <summary>
        /// Opens a keypad prompt; digits typed from now until E build the entry that becomes
        /// LastKeypadEntry.
        /// </summary>
        private void BtnAcceptCash_Click(object sender, RoutedEventArgs e)
        {
            isKeyEntryEnabled = true;
            SetReaderDisplayPrompt("Enter Cash Amount");
        }

        /// <summary>
        /// Sets IsEnabled and IsVisible together, so passing false hides the keypad as well as
        /// disabling it.
        /// </summary>
        private void EnableKeypad(bool isEnabled)
        {
            var buttons = new[] { btnKeyPad0, btnKeyPad1, btnKeyPad2, btnKeyPad3, btnKeyPad4,
                                 btnKeyPad5, btnKeyPad6, btnKeyPad7, btnKeyPad8, btnKeyPad9,
                                 btnKeyPadE, btnKeyPadC };

            foreach (var button in buttons)
            {
                button.IsEnabled = isEnabled;
                if (button != null)
                    button.IsVisible = isEnabled;
            }
        }

        /// <summary>
        /// Dispatches on the first character of the button's Content: 'C' clears, 'E' commits, and
        /// any other character is passed to AddToKeypadEntry. A button labelled "7" therefore
        /// appends '7'.
        /// </summary>
        private void btnKeyPad_Click(object sender, RoutedEventArgs e)
        {
            if (sender == null) return;

            Button button = (Button)sender;
            if (button.Content == null) return;

            string buttonChar = button.Content.ToString() ?? "";
            if (string.IsNullOrEmpty(buttonChar)) return;

            char num = buttonChar[0];

            switch (num)
            {
                case 'C':
                    CurrentKeypadEntry = "";
                    LastKeypadEntry = "";
                    break;
                // When no prompt is open, E does nothing, and the partial entry is not moved to
                // LastKeypadEntry.
                case 'E':
                    if (isKeyEntryEnabled)
                    {
                        LastKeypadEntry = CurrentKeypadEntry;
                        CurrentKeypadEntry = "";
                        isKeyEntryEnabled = false;
                        SetReaderDisplayPrompt(LastKeypadEntry);
                    }
                    break;
                default:
                    // Number keys - only add if enable flags are set
                    AddToKeypadEntry(num);
                    break;
            }
        }

        /// <summary>
        /// Only raises the dispenser's jumptofinal flag; the tick enables this button only while a
        /// sale is in process.
        /// </summary>
        private void BtnJumpFinalAmount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dispenser != null)
                {
                    dispenser.jumptofinal = true;
                }
            }

            catch (Exception x)
            {

            }
        }

        /// <summary>
        /// Pushes the dispenser's stored state into the controls, then starts the refresh timer and
        /// creates the reader object. The guards on timer and conexxusObj make a repeated Loaded
        /// event harmless.
        /// </summary>
        private void Window_Loaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (dispenser == null) return;

                // Marks this dispenser as open in a shared zero-based table; dispenser 1 uses slot
                // 0.
                General.loadeddispensers[dispenser.dispenserid - 1] = true;

                // Initialize display:
                lblAmount.Content = dispenser.currentamount.ToString("C" + dispenser.amountdecimals.ToString());
                lblVolume.Content = dispenser.currentvolume.ToString("N" + dispenser.volumedecimals.ToString());

                // Set hose selection   
                Control form = this;
                // Radio names follow "h" plus the hose number, so selectedhose 2 finds h2.
                // Checking it raises H0_IsCheckedChanged, which writes the same hose back.
                var radioButton = FindChild<RadioButton>(form, "h" + dispenser.selectedhose.ToString());
                if (radioButton != null)
                    radioButton.IsChecked = true;

                // Set MOP:
                if (dispenser.selectedmop == 1)
                {
                    rCredit.IsChecked = true;
                }
                else if (dispenser.selectedmop == 2)
                {
                    rCash.IsChecked = true;
                }
                // Set flow
                trackBar1.Value = dispenser.selectedflowrate;

                // Start timer for updates
                if (timer == null)
                {
                    timer = new DispatcherTimer();
  
                    // Set timer interval (e.g., 300ms)
                    timer.Interval = TimeSpan.FromMilliseconds(300);
                    // Set up timer tick event
                    timer.Tick += new EventHandler(tmrUpdateScreen_Tick);
                }
                if (conexxusObj == null)
                {
                    conexxusObj = new Conexxus(this);
                    conexxusObj.TerminalID = dispenser.dispenserid;
                }
                
                if (!timer.IsEnabled)
                {
                    timer.Start();
                }
            }
            // Error handling to prevent crashes during window initialization
            catch (Exception x)
            {

            }
        }

        private void btnClose_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Simply close the window
                this.Close();
            }
            catch (Exception x)
            {

            }
        }

        /// <summary>
        /// Stopping the timer and disabling the reader sit in separate try blocks, so a failure in
        /// the first still lets the second run.
        /// </summary>
        private void Window_Closed(object? sender, EventArgs e)
        {
            try
            {
                // Stop the timer before closing
                if (timer != null)
                {
                    timer.Stop();
                    // Unsubscribing as well as stopping means a later Start on this timer would
                    // not update the closed window.
                    timer.Tick -= tmrUpdateScreen_Tick;
                }

            }
            catch { }
            try
            {
                conexxusObj?.Disable();
            }
            catch { }
        }

        /// <summary>
        /// Opens the EnterAmount dialog owned by this window. Avalonia's ShowDialog returns a task
        /// that is not awaited here, so the handler returns at once.
        /// </summary>
        private void BtnOverridePreset_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (dispenser == null) return;
                
                 PumpSimulator.Views.EnterAmount f = new PumpSimulator.Views.EnterAmount(dispenser);
                f.ShowDialog(this);
            }
            catch (Exception x)
            {

            }
        }

        /// <summary>
        /// While a sale is in process, checking Cash does not change selectedmop; the radio itself
        /// is not unchecked again. Unchecking also raises this handler, but only a checked radio
        /// writes a value.
        /// </summary>
        private void rCash_CheckedChanged(object? sender, EventArgs e)
        {
            if (dispenser?.saleinprocess == true && rCash.IsChecked == true)
            {
                return;
            }
            if (dispenser != null && rCash.IsChecked == true)
                dispenser.selectedmop = 2;
        }

        private void chkAllowOverrun_CheckedChanged(object? sender, EventArgs e)
        {
            if (dispenser != null)
            {
                dispenser.allowoverrun = chkAllowOverrun.IsChecked ?? false;
            }
        }

        private void rCredit_CheckedChanged(object? sender, EventArgs e)
        {
            if (dispenser?.saleinprocess == true && rCredit.IsChecked == true)
            {
                return;
            }
            if (dispenser != null && rCredit.IsChecked == true)
                dispenser.selectedmop = 1;
        }

        private void H0_IsCheckedChanged(object? sender, RoutedEventArgs e)
        {
            // The button that was unchecked raises this too; only the checked one counts.
            if (sender is not RadioButton rb || string.IsNullOrEmpty(rb.Name) || rb.IsChecked != true)
                return;

            // The number after the leading "h" is the hose number: "h3" gives 3. Any radio wired
            // here must follow that naming.
            int num = int.Parse(rb.Name.Substring(1));

            // Hose 0 (nozzle down) may be selected at any time
            if (dispenser?.saleinprocess == true && num != 0)
            {
                return;
            }
            if (dispenser != null)
                dispenser.selectedhose = num;
        }

        /// <summary>
        /// Convert.ToInt32 on a double rounds to the nearest integer, and halves go to the even
        /// number: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private void Slider_ValueChanged1(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                if (dispenser != null)
                {
                    dispenser.selectedflowrate = Convert.ToInt32(trackBar1.Value);
                }
            }
            catch (Exception x)
            {

            }
        }

        // Timer tick method for display updates
        private void tmrUpdateScreen_Tick(object? sender, EventArgs e)
        {
            try
            {
                

                if (dispenser == null) return;

                var x = dispenser;
                var form = this;
                const int total_hoses = 6;

                // Holds the dispenser's monitor for the whole read. Any code that locks the same
                // object cannot change its fields in the middle of one refresh.
                lock (dispenser)
                
                {
                    int selected_hose = x.selectedhose;

                    // Update price displays
                    for (int i = 0; i < total_hoses; i++)
                    {
                        // The arrays are zero-based but the labels are numbered from 1: array
                        // index 0 feeds lblPriceCash1 and lblPriceCredit1.
                        int hose = i + 1;
                        decimal cp = x.pricecash[i];
                        decimal ca = x.pricecredit[i];

                        var lbl = FindChild<Label>(form, "lblPriceCash" + hose.ToString());
                        var lbl2 = FindChild<Label>(form, "lblPriceCredit" + hose.ToString());

                        // Only labels that already show text are updated, so a price label left
                        // empty in the layout stays blank.
                        if (lbl != null && lbl.Content?.ToString()?.Length > 0)
                            lbl.Content = cp.ToString("C" + x.pricedecimals.ToString());

                        if (lbl2 != null && lbl2.Content?.ToString()?.Length > 0)
                            lbl2.Content = ca.ToString("C" + x.pricedecimals.ToString());
                    }

                    // calc totals for all hoses
                    decimal tcs = 0m, tp = 0m, tv = 0m;
                    // Adds up the per-hose totals for the six hoses; the sums use the same
                    // decimals settings as the single-sale amounts.
                    for (int i = 0; i < total_hoses; i++)
                    {
                        tcs += x.totalcashsales[i];
                        tp += x.totalcreditsales[i];
                        tv += x.totalvolumedispensed[i];
                    }

                    // Update main displays
                    lblAmount.Content = x.currentamount.ToString("C" + x.amountdecimals.ToString());
                    lblVolume.Content = x.currentvolume.ToString("N" + x.volumedecimals.ToString());
                    lblTransactionPrice.Content = x.currenttransactionprice.ToString("C" + x.pricedecimals.ToString());

                    // Update sales totals
                    lblTotalCashSales.Content = tcs.ToString("C" + x.amountdecimals.ToString());
                    lblTotalCreditSales.Content = tp.ToString("C" + x.amountdecimals.ToString());
                    lblTotalVolumeDispensed.Content = tv.ToString("N" + x.volumedecimals.ToString());

                    // Update controller status
                    lblAuthorizedAmount.Content = x.authorizedamount.ToString("C" + x.amountdecimals.ToString());
                    lblAuthorizedVolume.Content = x.authorizedvolume.ToString("N" + x.volumedecimals.ToString());

                    // Update status checkboxes
                    chkSaleInProcess.IsChecked = x.saleinprocess;
                    btnOverridePreset.IsEnabled = x.saleinprocess;
                    btnJumpFinalAmount.IsEnabled = x.saleinprocess;
                }
            }
            catch (Exception x)
            {
              
            }
        }

        /// <summary>
        /// Depth-first search of the logical tree for the first control with that name that is also
        /// of type T. A same-named control of the wrong type does not stop the search, and its
        /// children are still searched.
        /// </summary>
        public static T? FindChild<T>(Control parent, string childName)
where T : Control
        {
            if (parent == null) return null;

            var children = parent.GetLogicalChildren();
            foreach (var child in children)
            {
                if (child is Control control && control.Name == childName)
                {
                    if (control is T typedControl)
                        return typedControl;
                }

                // A non-Control child becomes null here, and the null check at the top returns
                // null for it.
                var result = FindChild<T>(child as Control, childName);
                if (result != null)
                    return result;
            }

            return null;
        }

        private void btnExit_Click(object? sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Digits pressed outside a prompt are dropped rather than kept for the next entry.
        /// </summary>
        private void AddToKeypadEntry(char num)
        {
            if (isKeyEntryEnabled)
            {
                CurrentKeypadEntry += num;
            }
        }
        /// <summary>
        /// Also used to echo the committed keypad value, so the display shows what E accepted.
        /// </summary>
        public void SetReaderDisplayPrompt(string msg)
        {
            ReaderDisplayMsg = msg;
            UpdateReaderTextBox();
        }
        /// <summary>
        /// Invoke runs the update synchronously on the UI thread; a call that is already on that
        /// thread runs directly.
        /// </summary>
        private void UpdateReaderTextBox()
        {
          // The reader's receive thread calls this too; the label is changed on the UI thread.
          Dispatcher.UIThread.Invoke(() => lblReaderDisplay.Content = ReaderDisplayMsg);
        }
        /// <summary>
        /// Each click sends a Visa-brand swipe to the reader whose id matches this dispenser.
        /// </summary>
        private void btnSwipeCard_Click(object? sender, EventArgs e)
        {
            if (dispenser != null)
            {
                TriggerEMVCardSwipe(dispenser.dispenserid, Conexxus.CardBrands.Visa);
            }
        }

        /// <summary>
        /// The swipe goes through only when readerID matches this window's reader; otherwise the
        /// call does nothing.
        /// </summary>
        public void TriggerEMVCardSwipe(int readerID, Conexxus.CardBrands brand)
        {
            if (conexxusObj != null && conexxusObj.TerminalID == readerID)
            {
                conexxusObj.TriggerEMVSwipe(brand);
            }
        }
        /// <summary>
        /// Reports false when the reader is not yet created or belongs to another id.
        /// </summary>
        public bool IsConexxusEnabled(int id) {
            if (conexxusObj != null && conexxusObj.TerminalID == id)
            {
                return conexxusObj.IsEnabled();
            }
            return false;
        }
        /// <summary>
        /// The enable or disable call goes to this window's reader object; nothing is done if that
        /// object has not been created.
        /// </summary>
        public void EnableConexxus(int id, bool doEnable)
        {
           if(doEnable) 
                conexxusObj?.Enable();
            else
                conexxusObj?.Disable();
        }

        /// <summary>
        /// After toggling, the label comes from the reader's actual state, read again, rather than
        /// from the intended one. So "Stop Conexxus" appears only if enabling took effect.
        /// </summary>
        private void btnStartConexxus_Click(object? sender, EventArgs e)
        {
            if (dispenser == null)
            {
                return;
            }

            // Toggle Conexxus for this dispenser ID
            if (IsConexxusEnabled(dispenser.dispenserid))
                EnableConexxus(dispenser.dispenserid, false);
            else
                EnableConexxus(dispenser.dispenserid, true);

            // Update button text based on new state
            if (IsConexxusEnabled(dispenser.dispenserid))
                btnStartConexxus.Content = "Stop Conexxus";
            else
                btnStartConexxus.Content = "Start Conexxus";
        }
    }


}
