// Parts of a scene that a copy through ApexFormat may leave out (bits of ApexFormat.exclusionFlags: 1 doors, 2 windows,
// 4 objects, 8 dampness readings), and Storey: the write flags of a whole storey (created on reading, as a file writes it).
public enum ApexBuilderItem
{
	Door = 1,
	Window = 2,
	ArchWayInformation = 4,
	ThumbnailGenerator = 8,
	Storey = ApexFormat.isCreating,
}
