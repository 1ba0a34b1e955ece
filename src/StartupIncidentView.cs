/*
 * Wraps an incident as read-only properties for the notice window's bindings, adding display
 * formatting: a labeled log path, a visibility value for the causes section and the share text.
 */
using System.Collections.Generic;
using System.Windows;

namespace StreamBoost
{
    // 상태 알림창의 화면용 묶음이다. 버튼 처리와 본문 생성은 별도 파일에 둔다.
    public sealed class StartupIncidentView
    {
        readonly StartupIncident _incident;

        public StartupIncidentView(StartupIncident incident)
        {
            _incident = incident;
        }

        public string Headline { get { return _incident.Headline; } }
        public string Summary { get { return _incident.Summary; } }
        public string WhenText { get { return _incident.WhenText; } }
        public IReadOnlyList<string> Situation { get { return _incident.Situation; } }
        public IReadOnlyList<string> LikelyCauses { get { return _incident.LikelyCauses; } }
        public IReadOnlyList<string> Advice { get { return _incident.Advice; } }
        public string TechnicalDetail { get { return _incident.TechnicalDetail; } }
        /// <summary>
        /// The label prefix is for display only; RawLogDirectory keeps the bare path for opening
        /// the folder.
        /// </summary>
        public string LogDirectory { get { return "로그 폴더: " + _incident.LogDirectory; } }
        /// <summary>
        /// Collapses the causes section when the list is empty instead of showing an empty heading.
        /// </summary>
        public Visibility LikelyCausesVisibility { get { return _incident.HasLikelyCauses ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// Built anew through BuildShareText on each read.
        /// </summary>
        public string ShareText { get { return _incident.BuildShareText(); } }
        public string RawLogDirectory { get { return _incident.LogDirectory; } }
    }
}
