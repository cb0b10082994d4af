namespace ZalnoNo.Data.GenericClient { public class OPLFactory { } }
