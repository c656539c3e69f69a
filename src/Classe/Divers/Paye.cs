/*
 * Plain data holder with no methods: an int id, three DateTime values, and Paye_validee kept as a
 * string rather than a bool, so callers compare its text.
 */
using BraleZo.Siteweb.Services;
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using MudBlazor;
using Syncfusion.Blazor.Grids.Internal;
using System;

namespace BraleZo.Siteweb.Classe.Divers
{
    public class Paye
    {
        public int Paye_id { get; set; }
        public DateTime Paye_debut_periode { get; set; }
        public DateTime Paye_fin_periode { get; set; }
        public DateTime Paye_date_paye { get; set; }
        public string Paye_validee { get; set; }
    }
}
