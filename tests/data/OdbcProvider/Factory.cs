namespace ZalnoNo.Data.Odbc { public class OPLFactory { } }
