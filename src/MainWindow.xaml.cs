using System.Text.Json;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace StreamBoost;
