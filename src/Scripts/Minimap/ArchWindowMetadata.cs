public class ArchWindowMetadata { }
