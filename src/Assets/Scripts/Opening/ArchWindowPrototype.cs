public class ArchWindowPrototype : ArchOpeningPrototype { }
