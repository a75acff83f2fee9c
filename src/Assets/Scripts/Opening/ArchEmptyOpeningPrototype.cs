public class ArchEmptyOpeningPrototype : ArchOpeningPrototype { }
