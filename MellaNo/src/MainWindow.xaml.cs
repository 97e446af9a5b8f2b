/*
 * Drives a tag-writing station: it reads a block of tags through the reader wrapper in ComObject,
 * builds a target code for each tag from the entered 13-digit GTIN and a serial that
 * ccChipDictionary derives from the tag's TID, writes that code as the tag's new EPC, re-reads to
 * verify, optionally locks, and records the outcome. Cycle is the core pass; button2_Click runs it
 * once or, in periodic mode, starts a timer whose OnTimedEvent re-runs it until the button is
 * pressed again. Results accumulate in dtTaskList keyed by TID, and each pass recomputes the
 * per-GTIN written counts and the three state counters shown in the grids. Settings live in an XML
 * file under the roaming folder, read at startup and again in button4_Click, which also rewrites
 * them; SaveResultsToXML fills a template XML with the written tags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Data.SqlClient;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using System.Xml;
using System.Windows.Media.Animation;
using System.Drawing;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using Image = System.Windows.Controls.Image;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Interop;
using System.Numerics;
using SynoLin;
using System.CodeDom;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MellaNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Per-user settings folder; the constructor and button4_Click read
        /// DatasetFormat//settings.xml below it, and button4_Click creates DatasetFormat and
        /// rewrites the file there. The chip dictionary and the XML templates, by contrast, load
        /// from paths relative to the working directory.
        /// </summary>
        string szDirRoaming = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\SOLRETOR-Invent\\SOLRETOR-IndKiz\\";

        /// <summary>
        /// State markers stored in the STATE column. Several DataTable.Select filters below spell
        /// 'записано' and 'не записано' literally, so changing written or fail also needs those
        /// filters changed, or the counts and the close-time save prompt stop matching.
        /// </summary>
        private const string written = "записано";
        private const string notSGTIN = "не sgtin";
        private const string fail = "не записано";
        private const string block = "записано";
        
        /// <summary>
        /// dtTaskList holds every tag handled in this session, one row per TID, and is what the
        /// grid, the counts and the saved XML read; dtCurrentBlock is rebuilt at the start of each
        /// Cycle for the block under the reader and merged into dtTaskList at the end.
        /// </summary>
        private DataTable dtTaskList;               /// Лист заданий
        private DataTable dtCurrentBlock;           /// Лист текущего блока
        /// <summary>
        /// Two-column string tables: one GTIN-to-written-count row per GTIN seen by Cycle, and
        /// three fixed state rows whose order (total, written, failed) Cycle relies on by index.
        /// </summary>
        private DataTable dtGTINcount;              /// Лист gtin и количество
        private DataTable dtStateTable;             /// Лист состояний заданий
        /// <summary>
        /// Wrapper around the reader object; ReConnect can replace the reader object inside it, so
        /// code should always reach the reader through this field rather than keep its own
        /// reference.
        /// </summary>
        public ComClass ComObject;

        /// <summary>
        /// Sender GLN from settings; Cycle refuses to run while it is empty and SaveResultsToXML
        /// writes it into the template.
        /// </summary>
        string sGLN = "";

        /// <summary>
        /// Result of the most recent reader call; Cycle reuses it across the write retries and the
        /// lock loop, so it reflects only the last call made.
        /// </summary>
        private bool bOperateRes;                   /// Результат вызова операции
        /// <summary>
        /// When true, a block that verified completely is locked tag by tag at the end of Cycle.
        /// </summary>
        private bool BBlockTags;                    /// Флаг блокировки
        /// <summary>
        /// Milliseconds between the end of one periodic pass and the start of the next; 5000
        /// applies until the settings supply another value.
        /// </summary>
        private int iInterval = 5000;               /// Скользящий интервал
        /// <summary>
        /// Chooses which template SaveResultsToXML loads and which signs table it fills: the common
        /// one when true, the self one otherwise.
        /// </summary>
        private bool Bxml;                          /// Флаг общего xml
        /// <summary>
        /// Selects how button2_Click behaves: toggled periodic writing when true, a single Cycle
        /// when false.
        /// </summary>
        private bool BPeriod;                       /// Флаг периодической записи
        private bool BSettingsAvaliable = true;     /// Флаг доступности кнопки настроек
        /// <summary>
        /// WinForms timer, so Tick is raised on the thread that created it, the UI thread, and
        /// Cycle can touch controls directly from OnTimedEvent.
        /// </summary>
        private System.Windows.Forms.Timer timerPeriodicWrite; ///таймер для периодической записи

        /// <summary>
        /// Loaded once in the constructor; ReadShortTID looks up read lengths in it and
        /// TIDToSGTINConverter gets each tag's serial from it.
        /// </summary>
        ChipClass ccChipDictionary;
        /// <summary>
        /// Validated 13-digit task GTIN, set by CheckGTIN and cleared by it at the start of every
        /// call.
        /// </summary>
        private string sTaskGTIN = "";
        /// <summary>
        /// Partition value placed in generated codes; CheckGTIN resets it to 3, which
        /// TranslatePartition maps to 30 company bits and 14 item bits.
        /// </summary>
        int iGTINPartition = 3;
        /// <summary>
        /// Holds the 13-character output of FormGTINByIndicatorDigit; Cycle splits it into its
        /// first 9 and last 4 characters.
        /// </summary>
        public string GTIN14 = "";
        /// <summary>
        /// True while periodic writing runs; OnTimedEvent checks it, so clearing it in
        /// button2_Click ends the loop at the next tick.
        /// </summary>
        private bool Bwriting = false;       /// Флаг обозначающий циклическую запись
        /// <summary>
        /// Chooses between the per-tag grid and the per-GTIN grid in ResultTypeShow.
        /// </summary>
        private bool BLogShow = false;

        /// <summary>
        /// Order matters here: the dictionary and reader wrapper must exist and the settings be
        /// read before the timer takes iInterval and ResultTypeShow picks a grid; the reader is
        /// opened last so a failed open can disable the buttons that would use it.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent(); //инициализация xaml

            ccChipDictionary = new ChipClass();
            // Relative path, so the dictionary loads from the working directory; nothing here
            // catches an exception from LoadDT, so one would stop construction.
            ccChipDictionary.LoadDT("DatasetFormat//TagChipDictionary.xml");


            /// Показ заставки
            WellcomeSplash window = new WellcomeSplash();
            window.Show();
            //wait cursor
            this.Cursor = System.Windows.Input.Cursors.Wait;
            //инициализация компонента
            try
            {
                // Nothing else can work without the reader wrapper, so a failure here shows a
                // message and ends the process with Environment.Exit(0).
                ComObject = new ComClass();
            }
            catch (Exception ex)
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                MessageBox.Show("SOLRETOR-IXNELIX-LIB-MW-3 не установлен на компьютере.\nРабота программы без данного компонента невозможна.",
                    "Ошибка компонентов.");
                Environment.Exit(0);
            }



            // Чтение сохраненных структур
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With XmlResolver cleared, external entities and DTDs referenced by the file are
                // not resolved.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(szDirRoaming + "DatasetFormat//settings.xml");

                XmlNodeList mainNodes = xmlDoc.ChildNodes;
                // ChildNodes[1] is the root element when the file starts with an XML declaration,
                // as the file written by button4_Click does; element names not listed in the
                // switch are ignored.
                XmlNodeList nodes = mainNodes[1].ChildNodes;
                // Чтение узлов
                for (int i = 0; i < nodes.Count; i++)
                {
                    switch (nodes[i].Name)
                    {
                        case "GLN":
                            sGLN = nodes[i].InnerText;
                            break;
                        case "Block":
                            // Convert.ToBoolean and Convert.ToInt32 throw on malformed text; the
                            // empty catch then abandons the remaining nodes, keeping the values
                            // read so far and the field defaults for the rest.
                            BBlockTags = Convert.ToBoolean(nodes[i].InnerText);
                            break;
                        case "Common":
                            Bxml = Convert.ToBoolean(nodes[i].InnerText);
                            break;
                        case "Log":
                            BLogShow = Convert.ToBoolean(nodes[i].InnerText);
                            break;
                        case "Periodic":
                            BPeriod = Convert.ToBoolean(nodes[i].InnerText);
                            break;
                        case "Interval":
                            iInterval = Convert.ToInt32(nodes[i].InnerText);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex) { }
            // Must follow the settings read so that BLogShow decides which grid is visible.
            ResultTypeShow();
            ///Блок инициализации
            #region инициализация
            timerPeriodicWrite = new System.Windows.Forms.Timer();
            // Interval comes from settings; the timer stays stopped until periodic writing is
            // started in button2_Click.
            timerPeriodicWrite.Interval = iInterval;
            timerPeriodicWrite.Tick += new EventHandler(OnTimedEvent);
            dtTaskList = InitTaskTable("TaskList");
            dtCurrentBlock = InitTaskTable("CurrentList");
            dtGTINcount = InitGTINTable("gtinQuantity", "gtin", "GTIN", "quantity", "количество");
            dtStateTable = InitGTINTable("TaskState", "State", "state", "Values", "value");
            // Row order is fixed: Cycle writes the total to row 0, the written count to row 1 and
            // the failed count to row 2, and button1_Click zeroes all three.
            string[] states = { "Меток в списке", "Записано", "Ошибка записи" };
            for (int i = 0; i < states.Length; i++)
            {
                DataRow row = dtStateTable.NewRow();
                row["State"] = states[i];
                row["Values"] = "0";
                dtStateTable.Rows.Add(row);
            }

            #endregion

            ///IXNELIX INIT
            try
            {
                // When OpenReader returns false, the four buttons are disabled, their images
                // dimmed and both input boxes disabled; an exception instead only sets an error
                // status and leaves the controls enabled.
                bOperateRes = ComObject.mySOLRETORActiveX.OpenReader(10);
                if (!bOperateRes)
                {
                    button1.IsEnabled = false;
                    button2.IsEnabled = false;
                    button3.IsEnabled = false;
                    button4.IsEnabled = false;
                    image1.Opacity = 0.5;
                    image2.Opacity = 0.5;
                    image3.Opacity = 0.5;
                    image4.Opacity = 0.5;

                    textBox2.Text = "Считыватель не подключен.";
                    textBox2.Background = Brushes.Firebrick;
                    textBox1.IsEnabled = false;
                    textBox3.IsEnabled = false;
                }
                else
                {
                    textBox2.Text = "Подключен к считывателю.";
                    textBox2.Background = Brushes.LightGray;
                }
            }
            catch (Exception)
            {
                textBox2.Text = "Ошибка подключения к считывателю.";
                textBox2.Background = System.Windows.Media.Brushes.Firebrick;
            }
            // The splash closes only after the reader attempt, so it stays visible while the
            // reader is being opened.
            window.Close();
            //normal cursor
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }


        /// <summary>
        /// Создание таблицы
        /// </summary>
        /// <param name="NameTable"></param>
        /// <returns></returns>
        public DataTable InitTaskTable(string NameTable)
        {
            
            // Builds six string columns in the order gtin, sgtin, EPC, EPCsgtin, TID, STATE;
            // DataGrid1_LoadingRow reads STATE as ItemArray[5], so the column order must be kept.
            // EPC holds the code last read from the tag, EPCsgtin the hex code Cycle wants
            // written.
            DataTable dtGTINTable = new DataTable(NameTable);
            DataColumn dcGTIN = new DataColumn();
            dcGTIN.ColumnName = "gtin";
            dcGTIN.Caption = "GTIN";
            dcGTIN.DataType = System.Type.GetType("System.String");
            dtGTINTable.Columns.Add(dcGTIN);

            DataColumn dcSGTIN = new DataColumn();
            dcSGTIN.ColumnName = "sgtin";
            dcSGTIN.Caption = "SGTIN_96";
            dcSGTIN.DataType = System.Type.GetType("System.String");
            dtGTINTable.Columns.Add(dcSGTIN);

            DataColumn dcEPC = new DataColumn();
            dcEPC.ColumnName = "EPC";
            dcEPC.Caption = "EPC";
            dcEPC.DataType = System.Type.GetType("System.String");
            dtGTINTable.Columns.Add(dcEPC);

            DataColumn dcEPCsgtin = new DataColumn();
            dcEPCsgtin.ColumnName = "EPCsgtin";
            dcEPCsgtin.Caption = "EPCRsgtin";
            dcEPCsgtin.DataType = System.Type.GetType("System.String");
            dtGTINTable.Columns.Add(dcEPCsgtin);

            DataColumn dcTID = new DataColumn();
            dcTID.ColumnName = "TID";
            dcTID.Caption = "TID";
            dcTID.DataType = System.Type.GetType("System.String");
            dtGTINTable.Columns.Add(dcTID);

            DataColumn dcSTATE = new DataColumn();
            dcSTATE.ColumnName = "STATE";
            dcSTATE.Caption = "Состояние";
            dcSTATE.DataType = System.Type.GetType("System.String");
            dtGTINTable.Columns.Add(dcSTATE);
            
            return dtGTINTable;
        }
        /// <summary>
        /// Создание таблицы количесства GTIN
        /// </summary>
        /// <returns></returns>
        public DataTable InitGTINTable(string NameTable, string sName1, string sCaption1, string sName2, string sCaption2)
        {
            // Generic two-column string table used for both dtGTINcount and dtStateTable, so even
            // the counts are stored in string columns.
            DataTable dtGTINTable = new DataTable(NameTable);
            DataColumn dcGTIN = new DataColumn();
            dcGTIN.ColumnName = sName1;
            dcGTIN.Caption = sCaption1;
            dcGTIN.DataType = System.Type.GetType("System.String");
            dtGTINTable.Columns.Add(dcGTIN);

            DataColumn dcQuantity = new DataColumn();
            dcQuantity.ColumnName = sName2;
            dcQuantity.Caption = sCaption2;
            dcQuantity.DataType = System.Type.GetType("System.String");
            dtGTINTable.Columns.Add(dcQuantity);
            
            return dtGTINTable;
        }

        #region Buttons

        /// <summary>
        /// Сброс данных
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Clears dtTaskList and dtGTINcount but keeps the three state rows and zeroes them,
            // because Cycle addresses those rows by index and would fail on an empty table.
            if (MessageBoxEx.Show(this, "Удалить результаты индивидуализации меток?", "Очистка данных", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                dtTaskList.Clear();
                dtGTINcount.Clear();
                for (int i = 0; i < dtStateTable.Rows.Count; i++)
                {
                    dtStateTable.Rows[i]["Values"] = 0;
                }
                TextState("Список меток очищен.", Brushes.LightGray);
                this.textBox2.Refresh();
            }
        }

        private void TextState(string state, SolidColorBrush color)
        {
            // Shared status output for every branch; it also makes textBox2 visible in case it was
            // hidden.
            textBox2.Visibility = Visibility.Visible;
            textBox2.Text = state;
            textBox2.Background = color;
            
        }


        // вынесено в метод, который возвращает, верный введен gtin или нет
        // нужно для создания универсального метода записи
        public bool CheckGTIN()
        {
            // Both fields are reset first, so a failed check leaves sTaskGTIN empty and
            // iGTINPartition at 3, and Cycle then stops with the GTIN error.
            sTaskGTIN = "";
            iGTINPartition = 3;
            if (textBox3.Text.Length != 13) {
                return false;
            }
            else
            {
                try
                {
                    // NumberStyles.None accepts digits only, so '460123456789a', ' 460123456789'
                    // and '-460123456789' are rejected even though each has 13 characters; Int64
                    // holds any 13-digit value, so only a non-digit makes Parse fail.
                    Int64.Parse(textBox3.Text, System.Globalization.NumberStyles.None);
                    sTaskGTIN = textBox3.Text;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }
        public bool ReConnect()
        {
            // A power reading of 0 is taken as a lost connection: the old reader is closed with
            // errors ignored, a new reader object replaces it inside ComObject and is opened; any
            // other reading counts as connected without reopening.
            int Power = ComObject.mySOLRETORActiveX.GetPower();
            if (Power == 0)
            {
                try
                {
                    ComObject.mySOLRETORActiveX.CloseReader();
                }
                catch (Exception)
                {
                }
                try
                {
                    ComObject.mySOLRETORActiveX = new IxnelixMv("");
                    // The open result is returned, so Cycle stops with a disconnected status when
                    // the reopen fails or throws.
                    return ComObject.mySOLRETORActiveX.OpenReader(3);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }



        /// <summary>
        /// Запись меток
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            ///если кнопка при нажатии установила periodicFlag = true, то при нажатии мы этот флаг обнуляем и выключаем таймер
            
            if (BPeriod)
            {
                // In periodic mode the button toggles. Stopping only clears Bwriting and restores
                // the other buttons; the timer may still tick once, but OnTimedEvent sees the flag
                // and does not restart it.
                if (Bwriting)
                {
                    button4.IsEnabled = true;
                    button1.IsEnabled = true;
                    button3.IsEnabled = true;
                    Bwriting = false;
                    
                    TextState("Запись завершена", System.Windows.Media.Brushes.LightGray);
                    this.textBox2.Refresh();
                    button2.Background = Brushes.White;
                }
                else
                {
                    // Starting disables clear, save and settings so they cannot run between timed
                    // passes; the first Cycle runs after one interval, not at once.
                    button4.IsEnabled = false;
                    button1.IsEnabled = false;
                    button3.IsEnabled = false;
                    Bwriting = true;
                    timerPeriodicWrite.Enabled = true;
                    timerPeriodicWrite.Start();

                    TextState("Ожидание...", System.Windows.Media.Brushes.Peru);
                    this.textBox2.Refresh();
                    button2.Background = System.Windows.Media.Brushes.DarkSeaGreen;
                }
            } else {
                // Single-shot mode runs Cycle synchronously on the UI thread, so the other buttons
                // stay disabled for the whole pass and are re-enabled after Cycle returns.
                button4.IsEnabled = false;
                button1.IsEnabled = false;
                button3.IsEnabled = false;
                button2.Background = System.Windows.Media.Brushes.LightGreen;
                Cycle();
                button2.Background = Brushes.White;
                button4.IsEnabled = true;
                button1.IsEnabled = true;
                button3.IsEnabled = true;
            }
        }

        private void OnTimedEvent(Object sender, EventArgs e)
        {
            // The timer is stopped before the long Cycle so ticks cannot pile up during it, then
            // restarted, so iInterval is measured from the end of one pass to the start of the
            // next. Once Bwriting is false the timer stays stopped.
            timerPeriodicWrite.Stop();
            if (Bwriting)
            {
                Cycle();
                timerPeriodicWrite.Start();
            }
        }

        

        

        public string FormGTINByIndicatorDigit(string gtin13)
        {
            // Keeps the first 9 digits, inserts '0', then the next 3 digits and drops the last
            // one: '4601234567890' becomes '460123456' + '0' + '789' = '4601234560789'. Cycle
            // splits this as 9 company digits and 4 item digits, the split that partition 3 uses.
            // Needs at least 12 characters; CheckGTIN guarantees 13.
            return gtin13.Substring(0, 9) + "0" + gtin13.Substring(9, 3); 
        }

        /// <summary>
        /// One full pass over the block under the reader: validate input, read the tags, build
        /// target codes, write, re-read to verify, optionally lock, merge into dtTaskList and
        /// refresh the grids. Every early return leaves dtTaskList untouched, including the one
        /// after writing when the second read reports an unknown chip; in periodic mode the next
        /// tick simply tries again.
        /// </summary>
        public void Cycle() {
            // Cleared first so each pass starts from an empty block and rows from a previous pass
            // are never written again.
            dtCurrentBlock.Clear();
            if (sGLN == "")
            {
                TextState("Неверный GLN", Brushes.Peru);
                this.textBox2.Refresh();
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }

            if (!CheckGTIN())
            {
                TextState("Неверный GTIN", Brushes.Peru);
                this.textBox2.Refresh();
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }

            if (sTaskGTIN == "")
            {
                TextState("Нет задания", Brushes.Peru);
                this.textBox2.Refresh();
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }
            GTIN14 = FormGTINByIndicatorDigit(sTaskGTIN);
            int readAmount = 1;
            try{
                // Expected block size; non-numeric text falls back to 1 and is written back into
                // the box. The pass goes on only when exactly this many tags are seen.
                readAmount = Convert.ToInt32(textBox1.Text);
            }catch{
                textBox1.Text = "1";
                textBox1.Refresh();
            }
            // Reconnecting before each read lets a reader that reported zero power be reopened
            // between periodic passes.
            if (!ReConnect()){
                TextState("Считыватель отключен", Brushes.Peru);
                this.textBox2.Refresh();
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }
            
            ///Чтение короткого кода
            string shortTID = "";
            // Placeholder of length 1: if every read fails, tidList.Length - 1 is 0 and the
            // block-size check below rejects the pass for any positive readAmount.
            string[] tidList = new string[1];
            // Up to three read attempts 20 ms apart; setting i to 10 ends the loop after the first
            // non-empty reply. The reply is parsed as 'EPC:TID' entries each ended by ';', so
            // 'E1:T1;E2:T2;' splits into two entries plus a trailing empty string.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    shortTID = ComObject.mySOLRETORActiveX.ReadTagMemory(2, 0, 6);
                }
                catch (Exception)
                {
                    shortTID = "";
                }
                if (shortTID != "")
                {
                    
                    string sErrorMessage = "";
                    // ReadShortTID may fill in missing TIDs; a non-empty message means a tag's
                    // chip was not found in the dictionary, and the whole pass is abandoned.
                    tidList = ReadShortTID(shortTID, ref sErrorMessage);
                    if (sErrorMessage != "")
                    { //обработка сообщения о нарушении целосности данных
                        WriteMessage(sErrorMessage, Brushes.Peru);//запись сообщения об ошибке
                        return;
                    }
                }
                if (shortTID.Length != 0)
                {
                    i = 10;
                }
                Thread.Sleep(20);
            }
            // Length - 1 discounts the empty element after the final ';': three tags give 4
            // elements, which matches readAmount 3.
            if (tidList.Length - 1 != readAmount)
            {
                TextState("Ожидание...\nНет блока меток.", Brushes.Peru);
                this.textBox2.Refresh();
                button2.Focusable = false;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }
            // Refuses a block containing any tag whose TID is already recorded as written, so the
            // operator must swap tags; an entry without ':' throws on [1] and is skipped by the
            // empty catch.
            for (int i = 0; i < tidList.Length - 1; i++)
            {
                try
                {
                    DataRow[] dr = dtTaskList.Select("TID = '" + tidList[i].Split(':')[1] + "' AND STATE ='" + written + "'");
                    if (dr.Length != 0)
                    {
                        TextState("Ожидание...\nПоменяйте метки для записи.", Brushes.Peru);
                        this.textBox2.Refresh();
                        button2.Focusable = false;
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        return;
                    }
                }
                catch (Exception)
                {
                }

            }
            TextState("Запись", Brushes.LightGray);
            this.textBox2.Refresh();
            button2.Focusable = true;
            this.UpdateLayout();
            #region try to make for cycle
            // Runs over every element and skips the trailing empty one through the != "" test;
            // entries whose TID part is empty add no row.
            for (int i = 0; i < tidList.Length; i++)
            {
                if (tidList[i] != "")
                {
                    string[] tidArray = tidList[i].Split(':');
                    if (tidArray[1].Length != 0)
                    {
                        DataRow row = dtCurrentBlock.NewRow();
                        row["gtin"] = sTaskGTIN;
                        // Target code before encoding: '1.3.' + 9 company digits + '.' + 4 item
                        // digits + '.' + serial from the chip dictionary, e.g.
                        // '1.3.460123456.0789.' followed by the serial.
                        string sSGTIN = TIDToSGTINConverter(tidArray[1], new string[]{ GTIN14.Substring(0,9), GTIN14.Substring(9, 4) }, iGTINPartition);
                        // Without a serial the string ends with the dot after the item part:
                        // 1+1+1+1+9+1+4+1 = 19 characters, so a length of 19 or less means no
                        // serial was found for this TID, and the pass stops before anything is
                        // written.
                        if (sSGTIN.Length <= 19)
                        { ///Обработка неверной информации при чтении KUZ (некорректный TID, нет в словаре и т.д.)
                            TextState("Ожидание...\nНеверная обработка меток.", Brushes.Peru);
                            this.textBox2.Refresh();
                            button2.Focusable = false;
                            this.Cursor = System.Windows.Input.Cursors.Arrow;

                            return;
                        }
                        row["sgtin"] = sSGTIN;
                        row["EPC"] = tidArray[0];
                        // Substring(2) drops the leading '1.' so RawSgtinToHexConverter receives
                        // 'partition.company.item.serial' and returns the hex code to write, or
                        // 'false' when its final length check fails.
                        row["EPCsgtin"] = RawSgtinToHexConverter(sSGTIN.Substring(2));
                        
                        row["TID"] = tidArray[1];
                        row["STATE"] = "";
                        // sgtin is stored without the partition field, e.g. '1.3.460123456.0789.S'
                        // becomes '1.460123456.0789.S'; SGTINtoBINARY expects this form when
                        // saving.
                        row["sgtin"] = SGTINnoPartition(Convert.ToString(row["sgtin"]));
                        dtCurrentBlock.Rows.Add(row);
                    }
                }
            }
            //если мы неправильно считали - повторим цикл
            if (dtCurrentBlock.Rows.Count != readAmount)
            {
                // Reached when some entries had an empty TID part and produced no row; nothing is
                // written unless every expected tag got a target code.
                TextState("Ожидание...\nНеверное чтение меток.", Brushes.Peru);
                this.textBox2.Refresh();
                button2.Focusable = false;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }
            #endregion
            // Tracks the whole block: any single failure below makes every row of this block be
            // stored as fail when merged into dtTaskList, even rows that verified.
            bool blockStatus = true;
            for (int j = 0; j < dtCurrentBlock.Rows.Count; j++)
            {
                //проверка на уже записанный блок мы перенесли в проверку метки на запись, т.к. сдулали одну кнопку для записи нескольких GTIN.
                if (Convert.ToString(dtCurrentBlock.Rows[j]["STATE"]) != written)
                {
                    // Each row gets at most two write attempts, addressing the tag by its current
                    // EPC and writing EPCsgtin. STATE is empty for every fresh row, so the written
                    // test admits all of them; the STATE set here is provisional and is recomputed
                    // after the re-read.
                    for (int k = 0; k < 2; k++)
                    {
                        bOperateRes = ComObject.mySOLRETORActiveX.WriteTag(Convert.ToString(dtCurrentBlock.Rows[j]["EPC"]),
                                Convert.ToString(dtCurrentBlock.Rows[j]["EPCsgtin"]), 1, 2);
                        if (bOperateRes)
                        {
                            dtCurrentBlock.Rows[j]["STATE"] = written;
                            break;
                        }
                    }
                    if (!bOperateRes)
                    {
                        dtCurrentBlock.Rows[j]["STATE"] = fail;
                        blockStatus = false;
                    }
                }
            }

            #region проверка на наличие блока
            //тут мы опять собираем весь блок и проверяем его наличие
            shortTID = "";
            // Second read of the same kind, with up to five attempts, to see what the tags report
            // after writing.
            tidList = new string[1];
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    shortTID = ComObject.mySOLRETORActiveX.ReadTagMemory(2, 0, 6);
                }
                catch (Exception)
                {
                    shortTID = "";
                }
                if (shortTID != "")
                {

                    string sErrorMessage = "";
                    tidList = ReadShortTID(shortTID, ref sErrorMessage);
                    if (sErrorMessage != "")
                    { //обработка сообщения о нарушении целосности данных
                        WriteMessage(sErrorMessage, Brushes.Peru);//запись сообщения об ошибке
                        return;
                    }
                }
                if (shortTID.Length != 0)
                {
                    i = 10;
                }
                Thread.Sleep(20);
            }
            #endregion
            int ind = 0;
            // Matches re-read entries to rows by TID and overwrites EPC with the value now on the
            // tag; ind counts matches. A TID not in the block fails the block, and a TID matching
            // several rows is not counted.
            for (int i = 0; i < tidList.Length - 1; i++)
            {
                string[] array = tidList[i].Split(':');
                //окончательная сверка записанного тега
                if (array[1] != "")
                {
                    DataRow[] dr = dtCurrentBlock.Select("TID = '" + array[1] + "'");
                    if (dr.Length == 1)
                    {
                        ind++;
                        dr[0]["EPC"] = array[0];
                    }
                    else if (dr.Length == 0)
                    {
                        blockStatus = false;
                    }
                }
            }
            // Fewer matches than readAmount means some tag was not seen after writing, so the
            // block fails.
            if (ind != readAmount)
            {
                blockStatus = false;
            }
            // Verification proper: a row counts as written only if the EPC read back equals the
            // code it was meant to get. A row not matched in the re-read keeps its old EPC and
            // therefore fails here.
            for (int i = 0; i < dtCurrentBlock.Rows.Count; i++)
            {
                if (Convert.ToString(dtCurrentBlock.Rows[i]["EPC"]) == Convert.ToString(dtCurrentBlock.Rows[i]["EPCsgtin"]))
                {
                    dtCurrentBlock.Rows[i]["STATE"] = written;
                }
                else
                {
                    dtCurrentBlock.Rows[i]["STATE"] = fail;
                    blockStatus = false;
                }
            }
            // Locking happens only when the whole block verified, addressing each tag by the EPC
            // just read back; a lock failure marks the row failed and fails the block.
            if ((blockStatus) && (BBlockTags))
                for (int i = 0; i < dtCurrentBlock.Rows.Count; i++)
                {
                    bOperateRes = ComObject.mySOLRETORActiveX.LockTag(Convert.ToString(dtCurrentBlock.Rows[i]["EPC"]), 1);
                    if (!bOperateRes)
                    {
                        dtCurrentBlock.Rows[i]["STATE"] = fail;
                        blockStatus = false;
                    }
                }
            for (int i = 0; i < dtCurrentBlock.Rows.Count; i++)
            {
                // Merge by TID: an unseen TID adds a row and a known one is overwritten, so a tag
                // rewritten in a later pass keeps a single row holding its latest state. When
                // blockStatus is false every row of this block is stored as fail regardless of its
                // own result.
                DataRow[] arrayDR = dtTaskList.Select("TID = '" + Convert.ToString(dtCurrentBlock.Rows[i]["TID"]) + "'");
                if (arrayDR.Length == 0)
                {
                    DataRow rowDR = dtTaskList.NewRow();
                    rowDR["gtin"] = dtCurrentBlock.Rows[i]["gtin"];
                    rowDR["sgtin"] = dtCurrentBlock.Rows[i]["sgtin"];
                    rowDR["EPC"] = dtCurrentBlock.Rows[i]["EPC"];
                    rowDR["EPCsgtin"] = dtCurrentBlock.Rows[i]["EPCsgtin"];
                    rowDR["TID"] = dtCurrentBlock.Rows[i]["TID"];
                    rowDR["STATE"] = blockStatus ? dtCurrentBlock.Rows[i]["STATE"] : fail;
                    dtTaskList.Rows.Add(rowDR);
                }
                else if (arrayDR.Length == 1)
                {
                    arrayDR[0]["gtin"] = dtCurrentBlock.Rows[i]["gtin"];
                    arrayDR[0]["sgtin"] = dtCurrentBlock.Rows[i]["sgtin"];
                    arrayDR[0]["EPC"] = dtCurrentBlock.Rows[i]["EPC"];
                    arrayDR[0]["EPCsgtin"] = dtCurrentBlock.Rows[i]["EPCsgtin"];
                    arrayDR[0]["STATE"] = blockStatus ? dtCurrentBlock.Rows[i]["STATE"] : fail;
                }
                else
                {
                    //нельзя додумать, как записанная метка за спиной оказалась и ее нужно обновить.
                    MessageBoxEx.Show(this, "Mistake in tag list", "dt task list");
                }
            }
            if (blockStatus)
            {
                TextState("Блок записан.", Brushes.DarkSeaGreen);
                this.textBox2.Refresh();
            }

            else
            {
                TextState("Запись не произведена.", Brushes.Firebrick);
                this.textBox2.Refresh();
            }
            #region обновление грида

            // ItemsSource is reassigned and refreshed on every pass so the grid shows the merged
            // rows with their state colours.
            dataGrid1.ItemsSource = dtTaskList.DefaultView;
            dataGrid1.Items.Refresh();
            // Ensures a count row exists for the task GTIN, then recounts every GTIN from
            // dtTaskList, so counts include only rows whose STATE is the written marker; a GTIN
            // whose tags all failed keeps a row with 0, which SaveResultsToXML skips.
            if (dtGTINcount.Select("gtin = '" + sTaskGTIN + "'").Length == 0)
            {
                DataRow row = dtGTINcount.NewRow();
                row["gtin"] = sTaskGTIN;
                row["quantity"] = "0";
                dtGTINcount.Rows.Add(row);

            }
            for (int i = 0; i < dtGTINcount.Rows.Count; i++)
            {
                dtGTINcount.Rows[i]["quantity"] = dtTaskList.Select("gtin = '" + Convert.ToString(dtGTINcount.Rows[i]["gtin"]) + "' AND STATE = 'записано'").Length;
            }
            dataGrid3.ItemsSource = dtGTINcount.DefaultView;
            dataGrid3.Items.Refresh();

            // Fixed indices set in the constructor: total rows, written rows, failed rows.
            dtStateTable.Rows[0]["Values"] = dtTaskList.Rows.Count;
            dtStateTable.Rows[1]["Values"] = dtTaskList.Select("STATE = 'записано'").Length;
            dtStateTable.Rows[2]["Values"] = dtTaskList.Select("STATE = 'не записано'").Length;
            dataGrid2.ItemsSource = dtStateTable.DefaultView;
            dataGrid2.Items.Refresh();
            button2.Focusable = false;
            #endregion
        }
        public void WriteMessage(string text, SolidColorBrush scbrush)
        {
            // Status helper for the ReadShortTID error path; it does the same as the inline
            // early-return code elsewhere in Cycle.
            TextState(text, scbrush);
            this.textBox2.Refresh();
            button2.Focusable = false;
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }
        public string[] ReadShortTID(string tidList, ref string sErrorMessage)
    {
        // Input is the raw reader reply of 'EPC:TID' entries ended by ';'. Returns the split
        // array, possibly with some entries replaced by longer ones. An entry without ':' throws
        // inside the try, keeping whatever Bresult was found before it.
        string[] array = tidList.Split(';');//собираем полученный массив TID
        bool Bresult = false;
        try { // если TID нет - сообщаем об этом
            for (int i = 0; i < array.Length - 1; i++)
            {
                if (array[i].Split(':')[1] == "")
                {
                    Bresult = true;
                }
            }
        } catch{ }
        // A second, shorter read happens only when some tag returned an empty TID part.
        if (Bresult) //если один из тегов не отдал информацию об открытых данных (TID) - соберем полную TID карту по словарю
        {
            try{
                short ReadLength = 6;

                // Reads with length argument 2 and looks up each returned TID part as START_TID in
                // the chip dictionary.
                string[] read_80 = ComObject.mySOLRETORActiveX.ReadTagMemory(2, 0, 2).Split(';');///считываем номернои открытый блок;
                for (int i = 0; i < read_80.Length - 1; i++)
                {
                    string sGS1TID = read_80[i].Split(':')[1];
                    if (sGS1TID != "")
                    {
                        DataRow[] DR = ccChipDictionary.dtChipDictionary.Select("START_TID = '" + sGS1TID + "'");//нашли в словаре кусок памяти соответствующий
                        if (DR.Length != 0)
                        {
                            // ReadLength becomes the smallest LENGTH/16 over the tags, capped at
                            // 6, with integer division: LENGTH 64 gives 4, while LENGTH 128 gives
                            // 8 and so keeps 6.
                            ReadLength = Convert.ToInt32(DR[0]["LENGTH"]) / 16 < ReadLength ? (short)(Convert.ToInt32(DR[0]["LENGTH"]) / 16) : ReadLength;
                        }
                        else
                        {
                            //присвоить месседж об ошибке и залочить кнопку записи
                            sErrorMessage = "Ожидание...\nНеверные метки КиЗов.";
                            // An unknown chip aborts with the message set, which Cycle treats as
                            // fatal for the pass.
                            return array;
                        }
                    }
                }
                string[] Reference_80 = new string[0];
                
                // Re-reads only when a shorter length is needed; otherwise Reference_80 stays
                // empty and the array comes back unchanged.
                if (ReadLength < 6) {

                    Reference_80 = ComObject.mySOLRETORActiveX.ReadTagMemory(2, 0, ReadLength).Split(';');
                }
                for (int i = 0; i < Reference_80.Length; i++)
                {
                    string sGS1TID = Reference_80[i].Split(':')[0];
                    for (int j = 0; j < array.Length; j++)//склеиваем короткие TID
                    {
                        // Replaces any entry that starts with the re-read entry's EPC part and is
                        // shorter, e.g. 'E1:' becomes 'E1:ABCD' when the re-read returned
                        // 'E1:ABCD'. The trailing empty element of Reference_80 has an empty EPC
                        // part, which every entry starts with, but it is never longer, so it
                        // changes nothing.
                        if (array[j].StartsWith(sGS1TID) && (array[j].Length < Reference_80[i].Length))
                        {
                            array[j] = Reference_80[i];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                tidList = "";
            }
            return array;//возвращаем полную карту TID
        }
        else return array;//возвращаем ту же неполную карту
    }
        #endregion
        private void DataGrid1_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            try
            {
                // Colours rows by STATE (ItemArray[5]): empty gives white, written green, failed
                // salmon; any other value keeps the default background, and a DataContext that is
                // not a DataRowView is ignored by the catch.
                if (((System.Data.DataRowView)(e.Row.DataContext)).Row.ItemArray[5].ToString() == "")
                {
                    e.Row.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                }
                else if (((System.Data.DataRowView)(e.Row.DataContext)).Row.ItemArray[5].ToString() == written)
                {
                    e.Row.Background = new SolidColorBrush(System.Windows.Media.Colors.DarkSeaGreen);
                }
                else if (((System.Data.DataRowView)(e.Row.DataContext)).Row.ItemArray[5].ToString() == fail)
                {
                    e.Row.Background = new SolidColorBrush(System.Windows.Media.Colors.DarkSalmon);
                }
            }
            catch { }
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            SaveResultsToXML();
        }

        private void SaveResultsToXML()
        {
            // Fills one of two template XML files with the session's written tags and saves it
            // where the user chooses. The template is loaded into a DataSet with an inferred
            // schema, so every table and column name used below must exist in the template.
            DataSet ds = new DataSet();

            DateTime dt = DateTime.Now;
            string timestamp = dt.GetDateTimeFormats('s')[0];
            // Default file name is 'Result_' plus the sortable timestamp with '-', 'T' and ':'
            // removed, leaving only digits.
            string filename = "Result_" + timestamp.Replace("-", "").Replace("T", "").Replace(":", "");
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "DataDocuments (.xml)|*.xml";
            dlg.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            dlg.FileName = filename;
            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                filename = dlg.FileName;
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    if (Bxml)
                        xmlDoc.Load("DatasetFormat\\unify_common_signs.xml");
                    else
                        xmlDoc.Load("DatasetFormat\\unify_self_signs.xml");
                    // Round-trips through a UTF-8 MemoryStream so DataSet.ReadXml can infer the
                    // tables from the template.
                    byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
                    MemoryStream stream = new MemoryStream(byteArray);
                    ds.ReadXml(stream, XmlReadMode.InferSchema);
                    stream.Close();
                    try
                    {

                        String signsTable = "unify_common_signs";
                        if (!Bxml)
                            signsTable = "unify_self_signs";

                        // Only row 0 of the signs table gets the GLN and the timestamp, which is
                        // DateTime.Now in the 's' format with 'Z' appended.
                        ds.Tables[signsTable].Rows[0]["sender_gln"] = sGLN;
                        ds.Tables[signsTable].Rows[0]["unify_date"] = System.DateTime.Now.ToString("s") + "Z";

                        // Sample rows carried by the template in union and by_gtin are removed
                        // before filling.
                        ds.Tables["union"].Clear();
                        ds.Tables["by_gtin"].Clear();

                        foreach (DataRow dr in dtGTINcount.Rows)
                        {
                            // GTINs with zero written tags get no by_gtin entry.
                            if (Convert.ToString(dr["quantity"]) == "0") continue;

                            // by_gtin_Id is the row count before adding, giving 0, 1, 2 in order
                            // of dtGTINcount; unifies_Id is set to '0' for every row, tying all of
                            // them to one parent.
                            DataRow row = ds.Tables["by_gtin"].NewRow();
                            row["sign_gtin"] = Convert.ToString(dr["gtin"]);
                            //	<by_gtin_Id>0</by_gtin_Id>
                            row["by_gtin_Id"] = ds.Tables["by_gtin"].Rows.Count;
                            //	<unifies_Id>0</unifies_Id>
                            row["unifies_Id"] = "0";

                            ds.Tables["by_gtin"].Rows.Add(row);
                        }
                        for (int i = 0; i < dtTaskList.Rows.Count; i++)
                        {
                            // Only written tags are exported, each linked to its GTIN's
                            // by_gtin_Id. The lookup takes element [0] and relies on the counts
                            // Cycle recomputes, under which a written row's GTIN has a nonzero
                            // quantity and therefore a by_gtin row.
                            if (Convert.ToString(dtTaskList.Rows[i]["STATE"]) == written)
                            {
                                DataRow row = ds.Tables["union"].NewRow();
                                row["gs1_sgtin"] = dtTaskList.Rows[i]["sgtin"];
                                row["TID"] = dtTaskList.Rows[i]["TID"];
                                row["EPC"] = dtTaskList.Rows[i]["EPC"];
                                row["by_gtin_Id"] = ds.Tables["by_gtin"].Select("sign_gtin ='" + Convert.ToString(dtTaskList.Rows[i]["gtin"]) + "'")[0]["by_gtin_Id"];
                                ds.Tables["union"].Rows.Add(row);
                            }
                        }
                        // Written once by the DataSet, then reloaded to patch the declaration,
                        // namespace attributes and sgtin values, and saved again to the same file.
                        ds.WriteXml(filename);

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.Load(filename);

                        XmlDeclaration dec = doc.FirstChild as XmlDeclaration;
                        if (dec != null)
                        {
                            dec.Encoding = "UTF-8";
                            dec.Standalone = null;
                        }
                        XmlElement root = doc.DocumentElement;
                        root.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                        root.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        XmlNodeList mainNodes = doc.ChildNodes;
                        // Walks a fixed path: root element (child 1 after the declaration), its
                        // first child, that node's third child, then each child and each item
                        // below it. The path follows the template's layout, so changing a template
                        // needs this walk changed too.
                        XmlNodeList nodes = mainNodes[1].ChildNodes;
                        XmlNodeList nodesChoice = nodes[0].ChildNodes;
                        XmlNodeList nodesChoice0 = nodesChoice[2].ChildNodes;
                        for (int i = 0; i < nodesChoice0.Count; i++)
                        {
                            XmlNodeList nodesUnifie = nodesChoice0[i].ChildNodes;//перебираем unifies
                            for (int j = 0; j < nodesUnifie.Count; j++)// перебираем union item 
                            {
                                XmlNodeList nodeUnion = nodesUnifie[j].ChildNodes;// получаем атрибуты item     
                                for (int k = 0; k < nodeUnion.Count; k++)//перебираем атрибуты item
                                {
                                    // The dotted sgtin text is kept as an XML comment placed
                                    // before the element, and the element gets the binary form
                                    // from SGTINtoBINARY; the break handles only the first
                                    // gs1_sgtin in each item.
                                    if (nodeUnion[k].Name == "gs1_sgtin")//если это gs1_sgtin, то комментируем его значение
                                    {
                                        XmlComment comment = doc.CreateComment(nodeUnion[k].InnerText);
                                        nodeUnion[k].InnerText = SGTINtoBINARY(nodeUnion[k].InnerText);
                                        nodesUnifie[j].InsertBefore(comment, nodeUnion[k]);
                                        break;
                                    }
                                }
                            }
                        }
                        doc.Save(filename);
                        TextState("Результаты сохранены", Brushes.DarkSeaGreen);
                        this.textBox2.Refresh();
                    }
                    catch (Exception ex)
                    {
                        // Inner catch covers DataSet filling and the rewrite; the outer one covers
                        // template loading; both show the same message and status.
                        MessageBoxEx.Show(this, "Ошибка работы с файлом. Результаты не сохранены.", "Ошибка файла");
                        TextState("Ошибка работы с файлом.", Brushes.Firebrick);
                    }
                }
                catch (Exception)
                {
                    MessageBoxEx.Show(this, "Ошибка работы с файлом. Результаты не сохранены.", "Ошибка файла");
                    TextState("Ошибка работы с файлом.", Brushes.Firebrick);
                }
            }
        }

        //функции преобразуют величины в SGTIN, а потом и в RAWCODE для записи меток и печати подгонкой их под формат XMLFile
        public string SGTINtoBINARY(string sgtinValue)
        {
            /// 0x30, -> 8 digits
            /// Filter, -> 3 digits
            /// Partition, -> 3 digits
            /// Company Prefix, -> 20-40 digits
            /// Item Ref, -> 4-24 digits
            /// Serial Number -> 38 digits
            string binarySGTIN = "00110000";
            // Input is the partition-free sgtin stored in dtTaskList, e.g. '1.460123456.0789.123'.
            // The bits are '00110000', then filter (3), iGTINPartition (3), company and item at
            // TranslatePartition widths, and a 38-bit serial: 8+3+3+30+14+38 = 96 for partition 3.
            // Uses the current iGTINPartition, not a value stored with the tag.
            string[] arraySGTIN = sgtinValue.Split('.');
            int[] intPartitions = TranslatePartition(iGTINPartition);

            binarySGTIN += DecToBinaryValue(arraySGTIN[0], 3);
            binarySGTIN += DecToBinaryValue(Convert.ToString(iGTINPartition), 3);
            binarySGTIN += DecToBinaryValue(arraySGTIN[1], intPartitions[0]);
            binarySGTIN += DecToBinaryValue(arraySGTIN[2], intPartitions[1]);
            binarySGTIN += DecToBinaryValue(arraySGTIN[3], 38);

            return binarySGTIN;
        }
        public static string DecToBinaryValue(string decValue, int charLength)
        {
            // Convert.ToInt64 accepts parts up to 19 digits and throws on non-numeric text, which
            // SaveResultsToXML catches; the binary digits and target width are handed to
            // ChipClass.AddZero.
            string valueResult = Convert.ToString(Convert.ToInt64(decValue), 2);
            return ChipClass.AddZero(valueResult, charLength);

        }
        public static string ToBinary(string decValue, int charLength)
        {
            // Fills a fixed-width char array from the low end, so the result always has exactly
            // charLength characters and keeps only the low bits: ToBinary("5", 3) gives "101",
            // ToBinary("9", 3) gives "001". Parsing uses Convert.ToInt32, so values above
            // 2147483647 throw.
            char[] bytes = new char[charLength];
            int DecAccum = Convert.ToInt32(decValue);
            for (int i = bytes.Length - 1; i > -1; i--)
            {
                bytes[i] = (char)(DecAccum % 2 + '0');
                DecAccum = DecAccum / 2;
            }
            string BinaryStr = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                BinaryStr += bytes[i];
            }
            return BinaryStr;
        }
        public int[] TranslatePartition(int partitionValue)
        {
            // Returns the company and item bit widths for a partition value; each listed pair sums
            // to 44 bits, and a value outside 0 to 6 leaves both widths at 0.
            int[] result = new int[2];

            switch (partitionValue)
            {
                case 0:
                    result[0] = 40;
                    result[1] = 4;
                    break;
                case 1:
                    result[0] = 37;
                    result[1] = 7;
                    break;
                case 2:
                    result[0] = 34;
                    result[1] = 10;
                    break;
                case 3:
                    result[0] = 30;
                    result[1] = 14;
                    break;
                case 4:
                    result[0] = 27;
                    result[1] = 17;
                    break;
                case 5:
                    result[0] = 24;
                    result[1] = 20;
                    break;
                case 6:
                    result[0] = 20;
                    result[1] = 24;
                    break;
                default:
                    break;
            }
            return result;
        }
        public int TranslateCompanyIndicator(int company, int indicator)
        {
            switch (company + "_" + indicator)
            {
                case "12_1":
                    return 0;
                case "11_2":
                    return 1;
                case "10_3":
                    return 2;
                case "9_4":
                    return 3;
                case "8_5":
                    return 4;
                case "7_6":
                    return 5;
                case "6_7":
                    return 6;
                default: return -1;
            }
        }
        private string binToHex(string binString)
        {
            // Maps one 4-character bit group to a hex digit; any other string, including a short
            // group, becomes "0".
            switch (binString)
            {
                case "0000":
                    return "0";
                case "0001":
                    return "1";
                case "0010":
                    return "2";
                case "0011":
                    return "3";
                case "0100":
                    return "4";
                case "0101":
                    return "5";
                case "0110":
                    return "6";
                case "0111":
                    return "7";
                case "1000":
                    return "8";
                case "1001":
                    return "9";
                case "1010":
                    return "A";
                case "1011":
                    return "B";
                case "1100":
                    return "C";
                case "1101":
                    return "D";
                case "1110":
                    return "E";
                case "1111":
                    return "F";
                default:
                    return "0";
            }
        }
        private string SgtinToHexConverter(string beforeSgtin)
        {
            string[] baseSgtin = beforeSgtin.Split('.');
            string bitSgtin = "";
            int[] intPartitions = TranslatePartition(Convert.ToInt32(baseSgtin[1]));
            bitSgtin += ToBinary(baseSgtin[0], 3);
            bitSgtin += ToBinary(baseSgtin[1], 3);
            bitSgtin += ToBinary(baseSgtin[2], intPartitions[0]);
            if (bitSgtin.Length != 6 + intPartitions[0])
            {
                return "false";
            }
            bitSgtin += ToBinary(baseSgtin[3], intPartitions[1]);
            if (bitSgtin.Length != 6 + intPartitions[0] + intPartitions[1])
            {
                return "false";
            }
            ClassTagIdConverter Converter = new ClassTagIdConverter();
            Converter.SetByDec(beforeSgtin);
            bitSgtin += Converter.SerialBinary();
            if (bitSgtin.Length != 6 + intPartitions[0] + intPartitions[1] + 38)
            {
                return "false";
            }
            string hexSgtin = "30";

            for (int i = 0; i < 22; i++)
            {
                hexSgtin += binToHex(bitSgtin.Substring(i * 4, 4));
            }
            return hexSgtin;
        }
        private string RawFilterSgtinToHexConverter(string beforeSgtin)
        {
            string[] baseSgtin = beforeSgtin.Split('.');
            try
            {
                if ((Convert.ToInt32(baseSgtin[0]) < 0) || (Convert.ToInt32(baseSgtin[0]) > 6))
                {
                    return "false";
                }
            }
            catch (Exception ex)
            {
                return "false";
            }
            string bitSgtin = "";
            int intCompany = TranslateCompanyIndicator(baseSgtin[1].Length, baseSgtin[2].Length);
            int[] intPartitions = TranslatePartition(intCompany);
            if (intPartitions[0] + intPartitions[1] != 44)
            {
                return "false";
            }
            bitSgtin += ToBinary(baseSgtin[0], 3);
            bitSgtin += ToBinary(Convert.ToString(intCompany), 3);
            bitSgtin += ToBinary(baseSgtin[1], intPartitions[0]);
            if (bitSgtin.Length != 6 + intPartitions[0])
            {
                return "false";
            }
            bitSgtin += ToBinary(baseSgtin[2], intPartitions[1]);
            if (bitSgtin.Length != 6 + intPartitions[0] + intPartitions[1])
            {
                return "false";
            }
            ClassTagIdConverter Converter = new ClassTagIdConverter();
            beforeSgtin = baseSgtin[0] + "." + intCompany + "." + beforeSgtin.Substring(2, beforeSgtin.Length - 2);
            Converter.SetByDec(beforeSgtin);
            bitSgtin += Converter.SerialBinary();
            if (bitSgtin.Length != 6 + intPartitions[0] + intPartitions[1] + 38)
            {
                return "false";
            }
            string hexSgtin = "30";

            for (int i = 0; i < 22; i++)
            {
                hexSgtin += binToHex(bitSgtin.Substring(i * 4, 4));
            }
            return hexSgtin;
        }
        private string RawSgtinToHexConverter(string beforeSgtin)
        {
            // Takes 'partition.company.item.serial', e.g. '3.460123456.0789.S'. The filter is
            // fixed at 1 and written as "001", then the partition in 3 bits, then company and item
            // at TranslatePartition widths. The partition is read from the first character only,
            // so it must be a single digit.
            string bitSgtin = "";
            int partition = Convert.ToInt32(beforeSgtin.Substring(0, 1));
            int[] intPartitions = TranslatePartition(partition);
            beforeSgtin = beforeSgtin.Substring(2, beforeSgtin.Length - 2);
            string[] baseSgtin = beforeSgtin.Split('.');
            bitSgtin += ToBinary("1", 3);
            bitSgtin += ToBinary(Convert.ToString(partition), 3);
            bitSgtin += ToBinary(baseSgtin[0], intPartitions[0]);
            if (bitSgtin.Length != 6 + intPartitions[0])
            {
                return "false";
            }
            bitSgtin += ToBinary(baseSgtin[1], intPartitions[1]);
            if (bitSgtin.Length != 6 + intPartitions[0] + intPartitions[1])
            {
                return "false";
            }
            ClassTagIdConverter Converter = new ClassTagIdConverter();
            // ClassTagIdConverter gets the string back with the '1.' prefix restored; its
            // SerialBinary must yield 38 bits for the length check below to hold.
            beforeSgtin = "1." + partition + "." + beforeSgtin;
            Converter.SetByDec(beforeSgtin);
            bitSgtin += Converter.SerialBinary();
            if (bitSgtin.Length != 6 + intPartitions[0] + intPartitions[1] + 38)
            {
                return "false";
            }
            // The 88 bits after the header become 22 hex digits behind the fixed "30", 24 hex
            // digits in total: 3+3+30+14+38 = 88 for partition 3. A failed length check returns
            // the literal string "false" instead.
            string hexSgtin = "30";

            for (int i = 0; i < 22; i++)
            {
                hexSgtin += binToHex(bitSgtin.Substring(i * 4, 4));
            }
            return hexSgtin;
        }
        
        //тут в функции делается попытка преобразовать TID в sgtin
        private string TIDToSGTINConverter(string sTID, string[] sGTIN, int iPartition)
        {
            // Joins filter 1, the partition, the company and item parts and the serial that
            // ccChipDictionary.EPCbyTIDChip returns for the TID; an empty serial leaves a trailing
            // dot, which Cycle detects by length.
            string result = "";
            result = "1" + "." + iPartition + "." + sGTIN[0] + "." + sGTIN[1];
            string sEPC = ccChipDictionary.EPCbyTIDChip(sTID);
            result += "." + sEPC;
            return result;
        }
        private string SGTINnoPartition(string sFullSGTIN)
        {
            // Drops the second dot-separated field and rejoins the rest: '1.3.460123456.0789.S'
            // becomes '1.460123456.0789.S'. The final Remove strips the dot appended after the
            // last field.
            string result = "";
            string[] sSGTIN = sFullSGTIN.Split('.');
            for (int i = 0; i < sSGTIN.Length; i++)
            {
                if (i != 1)
                {
                    result += sSGTIN[i] + ".";
                }
            }
            return result.Remove((result.Length - 1));
        }
        private string TIDToBin(string sTID)
        {
            string result = "";
            char[] charTID = sTID.ToCharArray();
            for (int i = 0; i < charTID.Length; i++)
            {
                result += HexToBin(charTID[i].ToString());
            }
            result = result.Remove(80,5).Remove(58,1).Substring(52,38);
            return result;
        }
        private string HexToBin(string sHexString)
        {
            switch (sHexString)
            {
                case "0":
                    return "0000";
                case "1":
                    return "0001";
                case "2":
                    return "0010";
                case "3":
                    return "0011";
                case "4":
                    return "0100";
                case "5":
                    return "0101";
                case "6":
                    return "0110";
                case "7":
                    return "0111";
                case "8":
                    return "1000";
                case "9":
                    return "1001";
                case "A":
                    return "1010";
                case "B":
                    return "1011";
                case "C":
                    return "1100";
                case "D":
                    return "1101";
                case "E":
                    return "1110";
                case "F":
                    return "1111";
                default:
                    return "0000";
            }
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The reader is closed before the save prompt; the prompt appears only if at least one
            // tag is recorded as written, and the process ends with Environment.Exit(0) whatever
            // the answer.
            ComObject.mySOLRETORActiveX.CloseReader();
            DataRow[] dr = dtTaskList.Select("STATE = 'записано'");
            if (dr.Length > 0)
                if (MessageBoxEx.Show(this, "Сохранить результаты индивидуализации меток?", "Сохранение данных", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SaveResultsToXML();
                }
            Environment.Exit(0);
        }
        private void button1_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void button2_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void button3_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void button1_MouseLeave(object sender, MouseEventArgs e)
        {

        }

        private void button2_MouseLeave(object sender, MouseEventArgs e)
        {

        }

        private void button3_MouseLeave(object sender, MouseEventArgs e)
        {

        }
        private void ResultTypeShow() {
            // Exactly one of the per-tag grid and the per-GTIN grid is visible; dataGrid2 with the
            // state counters is not touched.
            if (BLogShow)
            {
                dataGrid1.Visibility = Visibility.Visible;
                dataGrid3.Visibility = Visibility.Hidden;
            }
            else
            {
                dataGrid1.Visibility = Visibility.Hidden;
                dataGrid3.Visibility = Visibility.Visible;
            }
        }
        private void button4_Click(object sender, RoutedEventArgs e)
        {
            
            try
            {
                // Settings are re-read from disk first, so the dialog starts from the saved file;
                // a missing or malformed file leaves the current fields as they are from the node
                // that failed onward.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(szDirRoaming + "DatasetFormat//settings.xml");

                XmlNodeList mainNodes = xmlDoc.ChildNodes;
                XmlNodeList nodes = mainNodes[1].ChildNodes;
                // Чтение узлов
                for (int i = 0; i < nodes.Count; i++)
                {
                    switch (nodes[i].Name)
                    {
                        case "GLN":
                            sGLN = nodes[i].InnerText;
                            break;
                        case "Block":
                            BBlockTags = Convert.ToBoolean(nodes[i].InnerText);
                            break;
                        case "Common":
                            Bxml = Convert.ToBoolean(nodes[i].InnerText);
                            break;
                        case "Log":
                            BLogShow = Convert.ToBoolean(nodes[i].InnerText);
                            break;
                        case "Periodic":
                            BPeriod = Convert.ToBoolean(nodes[i].InnerText);
                            break;
                        case "Interval":
                            iInterval = Convert.ToInt32(nodes[i].InnerText);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex) { }
            // The dialog receives this window and the current values; BokClose is checked after
            // the modal dialog returns, so closing without confirming leaves every field
            // unchanged.
            Settings wSettings = new Settings(this);
                wSettings.BLog = BLogShow;
                wSettings.sGLN = sGLN;
                wSettings.BBlock = BBlockTags;
                wSettings.BxmlFile = Bxml;
                wSettings.BPeriodic = BPeriod;
                wSettings.iInterval = iInterval;
                
                wSettings.ShowDialog();

                if (wSettings.BokClose)
                {
                    BLogShow = wSettings.BLog;
                    ResultTypeShow();
                    sGLN = wSettings.sGLN;
                    BBlockTags = wSettings.BBlock;
                    Bxml = wSettings.BxmlFile;
                    BPeriod = wSettings.BPeriodic;
                    
                    iInterval = wSettings.iInterval;
                    // The new interval applies to the timer at once. Settings cannot be opened
                    // during periodic writing, since button2_Click disables button4 while it runs.
                    timerPeriodicWrite.Interval = iInterval;

                    try
                    {
                        Directory.CreateDirectory(szDirRoaming + "DatasetFormat");
                        // Written with an XML declaration and a Settings root, so the readers find
                        // the elements under ChildNodes[1]; element names must match the cases in
                        // both switch statements.
                        XmlTextWriter XMLWrite = new XmlTextWriter(szDirRoaming + "DatasetFormat\\settings.xml", System.Text.Encoding.UTF8);

                        XMLWrite.WriteStartDocument(true);
                        XMLWrite.Formatting = Formatting.None;
                        XMLWrite.WriteStartElement("Settings");
                        XMLWrite.WriteStartElement("GLN");
                        XMLWrite.WriteString(sGLN);
                        XMLWrite.WriteEndElement();
                        XMLWrite.WriteStartElement("Block");
                        XMLWrite.WriteString(Convert.ToString(BBlockTags));
                        XMLWrite.WriteEndElement();
                        XMLWrite.WriteStartElement("Log");
                        XMLWrite.WriteString(Convert.ToString(BLogShow));
                        XMLWrite.WriteEndElement();
                        XMLWrite.WriteStartElement("Common");
                        XMLWrite.WriteString(Convert.ToString(Bxml));
                        XMLWrite.WriteEndElement();
                        XMLWrite.WriteStartElement("Periodic");
                        XMLWrite.WriteString(Convert.ToString(BPeriod));
                        XMLWrite.WriteEndElement();
                        XMLWrite.WriteStartElement("Interval");
                        XMLWrite.WriteString(Convert.ToString(iInterval));
                        XMLWrite.WriteEndElement();
                        XMLWrite.WriteEndElement();
                        XMLWrite.Close();
                    }
                    catch (Exception ex)
                    { 
                        MessageBoxEx.Show(this, "Ошибка работы с файлом. Настройки не сохранены.", "Ошибка файла");
                    }
                }
        }
    }
}
