/*
 * Holds the chart controller's state: the reporting period, organ filter and database context that
 * Series queries, plus shared static values.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Wlniao;

namespace App.Controllers
{
    public partial class chartController : Wlniao.i.iController
    {
        private DateTime start = DateTime.MinValue;
        private DateTime end = DateTime.MinValue;
        /// <summary>
        /// An empty value makes Series apply no organ filter.
        /// </summary>
        private string organ = "";
        private static System.Collections.Concurrent.ConcurrentDictionary<string, string> exportCache = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        private static string borderStyle = "0.5pt solid #111111";
        private static string summarStyle = "background-color:#D3D3D3;";
        protected Models.MyContext db = new Models.MyContext();
        public chartController()
        {
        }
    }
}
