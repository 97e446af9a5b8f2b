/*
 * Borderless, centered splash window with no content; its Hide does nothing.
 */
using System.Windows;

namespace MellaNo
{
	public partial class WellcomeSplash : Window
	{


		public WellcomeSplash() { InitializeComponent();}
		private void Hide() { 
		
		}
	}

}
