using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Quarelix.Core.IO;
using Quarelix.Core.Utils;
using Quarelix.Core.Xml.Serialization;

namespace Quarelix.Core.UI
{
	public class DialogBase : Form2
	{
		public event DialogEvent ButtonClicked;
		public ErrorProvider2 ErrorProvider { get; private set; }
		public ErrorProvider2 WarningProvider { get; private set; }

		public DialogBase()
		{
			ErrorProvider = new ErrorProvider2(false);
			WarningProvider = new ErrorProvider2(true);
		}

		/**
		  * Hook method for subclasses to perform action after the dialog is submitted but before it's closed.
		  * @return true to indicate further processing is not necessary. false will cause event processing to continue.
		  */
		protected virtual bool PerformButtonClicked(Form2 dialog, DialogResult r, object src)
		{
			ErrorProvider.Clear();
			WarningProvider.Clear();
			if (ButtonClicked != null)
			{
				ButtonClicked(dialog, r, src);
				return true;
			}
			else return false;
		}

		protected override void Dispose(bool disposing)
		{
			// The providers are disposed after the base, and the properties are set to what
			// IDisposableEx.Dispose returns.
			base.Dispose(disposing);
			if (disposing)
			{
				ErrorProvider = IDisposableEx.Dispose<ErrorProvider2>(ErrorProvider);
				WarningProvider = IDisposableEx.Dispose<ErrorProvider2>(WarningProvider);
			}
		}
	}
}
