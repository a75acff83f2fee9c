// A surface (room floor, ceiling) that holds dampness readings.
public interface IDampnessHandler
{
	void AttachDampness(DampnessObject dampness);
	void RemoveDampness(int index);
}
