/*
 * Loads the logo icon once from the assembly's embedded Logo.ico resource, for the tray and
 * windows.
 */
using System.Drawing;

namespace Solredex.CC.AppResource.Properties
{
	public static class Resources
	{
		/// <summary>
		/// 程序图标（Logo.ico，空白占位图）
		/// </summary>
		public static readonly Icon Logo = new Icon(typeof(Resources).Assembly.GetManifestResourceStream("Logo.ico"));
	}
}
