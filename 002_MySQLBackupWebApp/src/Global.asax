<%@ Application Language="C#" Inherits="MySQLBackupWebApp.Global" %>
