using System;
using System.Collections.Generic;
using Microsoft.FlightSimulator.SimConnect;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// The in-simulator menu of saved positions, eight a page. The first answer closes it, the
    /// second shows the next page, the others pick an entry of the page.
    /// </summary>
    public class SimulatorMenu
    {
        public const int PageSize = 8;

        private string title;
        private List<string> entries;
        private Enum eventId;
        private int page = 0;

        public SimulatorMenu(string title, List<string> entries, Enum eventId)
        {
            this.title = title;
            this.entries = entries;
            this.eventId = eventId;
        }

        public int Pages
        {
            get { return Math.Max(1, (entries.Count + PageSize - 1) / PageSize); }
        }

        /// <summary>
        /// Shows the current page and turns to the next one, so each call pages forward.
        /// </summary>
        public void ShowMenu(SimConnect simconnect)
        {
            List<string> items = new List<string>();
            items.Add(title);
            items.Add("Saved positions " + (page + 1) + "/" + Pages);
            items.Add("Close");
            items.Add("Next page");
            for (int i = page * PageSize; i < entries.Count && i < (page + 1) * PageSize; i++)
            {
                items.Add(entries[i]);
            }
            page = (page + 1) % Pages;
            simconnect.Text(SIMCONNECT_TEXT_TYPE.MENU, 0, eventId, string.Join("\0", items));
        }
    }
}
