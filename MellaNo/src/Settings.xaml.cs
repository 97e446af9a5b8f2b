/*
 * Settings dialog whose public fields carry values in and out. The caller sets them, Window_Loaded
 * copies them into the controls, and OK validates before writing everything back. BokClose tells
 * the caller whether OK was accepted.
 */
using System;
using System.Windows;
using System.ComponentModel;

namespace MellaNo
{
	public partial class Settings : Window
	{
		public string sGLN = "";
		public bool BBlock = false;
		public bool BLog = false;
		public bool BxmlFile = false;
		public bool BPeriodic = false;
		public bool BokClose = false;
  
		public int iInterval = 10000;		//Интервал периодической записи, по умолчанию 10000

		public Settings(Window owner)
		{
			InitializeComponent();
			this.Owner = owner;
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{

		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			sGLN = textBox1.Text.Trim();
			// A rejected GLN clears sGLN even if the user then cancels.
			if (sGLN.Length != 13) {
				sGLN = "";
				MessageBoxEx.Show(this, "gln должен содержать 13 символов", "Ошибка формата");
				return;
			}
			try {
				// The GLN must be decimal digits alone, with no sign.
				Int64.Parse(sGLN, System.Globalization.NumberStyles.None);
			} catch (Exception) {
				sGLN = "";
				MessageBoxEx.Show(this, "gln должен быть представлен десятичным числом", "Ошибка формата");
				return;
			}
			try {
				// The interval is checked before any field is assigned, so a failure leaves the
				// checkbox fields and iInterval unchanged.
				Convert.ToInt32(textBox2.Text);
			} catch (Exception) {
				MessageBoxEx.Show(this, "интервал записи должен быть десятичным числом", "Ошибка формата");
				return;
			}
			BBlock = (bool)checkBox1.IsChecked;
			BLog = (bool)checkBox2.IsChecked;
			BxmlFile = (bool)checkBox3.IsChecked;
			BPeriodic = (bool)checkBox4.IsChecked;
			iInterval = Convert.ToInt32(textBox2.Text);
			BokClose = true;
			this.Close();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			textBox1.Text = sGLN;
			checkBox1.IsChecked=BBlock;
			checkBox2.IsChecked = BLog;
			checkBox3.IsChecked = BxmlFile;
			checkBox4.IsChecked = BPeriodic;
			textBox2.Text = iInterval + "";
		}

		private void button2_Click(object sender, RoutedEventArgs e)
		{
			BokClose = false;
			this.Close();
		}
	}
}
