// Callbacks of an InputFieldView: text changed, editing finished, text selected (start, end, selected text).
public interface IFieldViewEvent
{
	void OnChange(string text);
	void OnFinishChange(string text);
	void OnTextSelection(int start, int end, string text);
}
