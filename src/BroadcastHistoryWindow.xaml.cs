/*
 * Holds the data for a window that lists past broadcast entries alongside a comparison trend.
 * Clicking an entry's button opens that entry's report as a modal child window.
 */
using System.Windows; using System.Windows.Controls;
namespace StreamBoost;
public sealed class BroadcastHistoryWindowModel
{ public BroadcastHistoryWindowModel(IReadOnlyList<BroadcastHistoryEntry> entries,BroadcastHistoryTrend trend)
 { Entries=entries; Trend=trend; }
 public IReadOnlyList<BroadcastHistoryEntry> Entries{get;}
 public BroadcastHistoryTrend Trend{get;} }
public partial class BroadcastHistoryWindow:Window
{
public BroadcastHistoryWindow(IReadOnlyList<BroadcastHistoryEntry> entries,BroadcastHistoryTrend trend){ InitializeComponent(); DataContext=new BroadcastHistoryWindowModel(entries,trend); }
private void OnOpenReport(object sender,RoutedEventArgs e)
{
 // Only a Button whose Tag holds an entry opens a report; any other sender is ignored.
 if(sender is not Button button || button.Tag is not BroadcastHistoryEntry entry)return;
 // If building or showing the report fails, the error is logged and a message box is shown
 // instead.
 try { new BroadcastReportWindow(entry.ToReport()){Owner=this}.ShowDialog(); }
 catch(Exception ex){ LoggingService.Instance.Error("과거 방송 리포트 표시 오류",ex); MessageBox.Show("선택한 방송 리포트를 열지 못했습니다.","StreamBoost",MessageBoxButton.OK,MessageBoxImage.Information); }
}
}
