/*
 * Outlook sensitivity levels, from normal (0) to confidential (3).
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlSensitivity
	{
		olNormal = 0,
		olPersonal = 1,
		olPrivate = 2,
		olConfidential = 3
	}
}
