internal interface IProgress { }
internal enum RowState { Waiting, Working, Done, NeedsYou, Skipped }
internal class Answers { }
internal class Mic { }
internal class Scan { }
