/*
 * Declares a class in the console app's namespace that has no members.
 */
using Microsoft.Reporting.WebForms;
using Microsoft.SqlServer.Management.Smo;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using System.Net.Mail;

namespace SQLTaskRunConsoleApp
{
    class MySQL_Methods
    {


    }
}
