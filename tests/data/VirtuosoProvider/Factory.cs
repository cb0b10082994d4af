namespace ZalnoNo.Data.Virtuoso { public class VirtuosoClientFactory { } }
