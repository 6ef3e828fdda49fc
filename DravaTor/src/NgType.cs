/*
 * Names the form element types as string constants and groups some of them with three predicates.
 * The first group, except History, holds the control names DbType.Get maps to column declarations.
 */
namespace DravaTor
{
	public class NgType
	{
		public const string TextBox = "TextBox";
		public const string TextArea = "TextArea";
		public const string RichTextBox = "RichTextBox";
		public const string ComboBox = "ComboBox";
		public const string ListBox = "ListBox";
		public const string MultiListBox = "MultiListBox";
		public const string Radio = "Radio";
		public const string CheckBox = "CheckBox";
		public const string ForeignKey = "ForeignKey";
		public const string File = "File";
		public const string Image = "Image";
		public const string DatePicker = "DatePicker";
		public const string AutoSum = "AutoSum";
		public const string History = "History";

		/// <summary>
		/// These layout and display elements are absent from DbType.Get's table, so it returns an
		/// empty declaration for them.
		/// </summary>
		public const string Title = "Title";
		public const string Tab = "Tab";
		public const string RichText = "RichText";
		public const string DataGrid = "DataGrid";
		public const string LiteDataGrid = "LiteDataGrid";
		public const string DataSet = "DataSet";
		public const string Calendar = "Calendar";
		public const string TimeTable = "TimeTable";
		public const string Planner = "Planner";
		public const string Chart = "Chart";
		public const string Map = "Map";
		public const string Button = "Button";
		public const string HTML = "HTML";
		public const string JavaScript = "JavaScript";
		public const string Space = "Space";
		public const string News = "News";
		public const string Tree = "Tree";
		public const string Watcher = "Watcher";
		public const string Attachment = "Attachment";

		/// <summary>
		/// These are the three types DbType.Get maps to blob sub_type 1 or ntext.
		/// </summary>
		public static bool IsBlob (string type)
		{
			return type == TextArea || type == RichTextBox || type == MultiListBox;
		}

		/// <summary>
		/// Radio counts as a list, CheckBox does not.
		/// </summary>
		public static bool IsList (string type)
		{
			return type == ComboBox || type == ListBox || type == MultiListBox || type == Radio;
		}

		/// <summary>
		/// DbType.Get stores both as an integer file id.
		/// </summary>
		public static bool IsAttachment (string type)
		{
			return type == File || type == Image;
		}
	}
}
