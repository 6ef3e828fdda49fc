/*
 * Reads and writes dBASE-style table files, converting between the file's byte layout and a
 * DataTable or DataView. Read loads the whole file into memory, parses the 32-byte header and the
 * field descriptors into Column objects, then walks the fixed-width records. Write produces the
 * same layout through a per-thread FileStream that the private Write helpers share, so those
 * helpers work only while Write has the stream open. Column describes one field in both
 * directions.
 */
using System;
using System.Data;
using System.Text;
using System.Collections;
using System.IO;

namespace DravaTor
{	
	public class Dbf
	{
		public static void Read(string path, out DataTable data, out Column[] columns)
		{
			byte[] buffer = Files.ReadStream(path);
			byte version = buffer[0];
			int count = BitConverter.ToInt32(buffer, 4);
			int length = BitConverter.ToInt16(buffer, 8);
			int dbLength = BitConverter.ToInt16(buffer, 10);
			// The header is 32 bytes, plus 32 per field, plus one terminator byte, so a 129-byte
			// header gives (129-33)/32 = 3 fields.
			int columnCount = (length - 33) / 32;
			DateTime date = new DateTime(2000 + buffer[1], buffer[2], buffer[3]);
			data = new DataTable();
			ArrayList array = new ArrayList();
			
			string name;
			int index;
			int pos = 32;
			for(int i = 0; i < columnCount; i++)
			{
				// Names are 10 bytes padded with NULs, and the text is cut at the first NUL.
				name = encoding.GetString(buffer, pos, 10);
				index = name.IndexOf(Convert.ToChar(0));
				if(index != -1) name = name.Substring(0, index);
				// A lone carriage return is the descriptor terminator, so the loop stops early if
				// the header length suggests more fields than exist.
				if(name.Length == 1 && name[0] == '\r') break;
				// Descriptor byte 11 holds the type letter, byte 16 the width and byte 17 the
				// decimal count. The name doubles as the identifier.
				Column column = new Column(name, name, ((char)buffer[pos+11]).ToString(),
				                           					buffer[pos+16], buffer[pos+17]);
				
				switch(column.Type)
				{
					case "I": data.Columns.Add(column.Identifier, typeof(int)); break;
					case "N": data.Columns.Add(column.Identifier, typeof(double)); break;
					default: data.Columns.Add(column.Identifier, typeof(string)); break;
				}
				
				array.Add(column);
				pos += 32;
			}
			
			columns = new Column[array.Count];
			for(int i = 0; i < array.Count; i++) columns[i] = (Column)array[i];
			
			pos = length;
			string value;
			DataRow row;
			for(int count_ = 0; count_ < count; count_++)
			{
				// Skips each record's one-byte deletion flag, so rows marked deleted are loaded
				// too.
				pos++;
				row = data.NewRow();
				foreach(Column item in columns)
				{
					// Memo bytes are skipped, which leaves that column DBNull in every row.
					if(item.Type == "M")
					{
						pos += item.Length;
						continue;
					}
					
					value = encoding.GetString(buffer, pos, item.Length);
					switch(item.Type)
					{
						case "I":
							value = value.Trim();
							// Blank numeric fields stay DBNull rather than being parsed.
							if(value.Length != 0) row[item.Identifier] = Parser.ToInt32(value);
							break;
						case "N":
							value = value.Trim();
							if(value.Length != 0) row[item.Identifier] = Parser.ToDouble(value);
							break;
						// Only right-hand padding is removed, so text keeps its leading spaces.
						default:	row[item.Identifier] = value.TrimEnd();	break;
					}
					
					pos += item.Length;
				}
				
				data.Rows.Add(row);
			}
		}
		
		/// <summary>
		/// Identifier is the DataTable column key, while Name is what goes into the file header,
		/// where it is cut to 10 characters.
		/// </summary>
		public class Column
		{
			public string Identifier;
			public string Name;
			public string Type;
			public int Length;
			public int DecimalCount;
			
			public Column(string name, string type, int length, int decimalCount)
			{
				this.Identifier = this.Name = name;
				this.Type = type;
				this.Length = length;
				this.DecimalCount = decimalCount;
			}
			
			public Column(string identifier, string name, string type, int length, int decimalCount)
			{
				this.Identifier = identifier;
				this.Name = name;
				this.Type = type;
				this.Length = length;
				this.DecimalCount = decimalCount;
			}
		}
		
		// Each thread writes through its own stream, so two files can be written at once.
		[ThreadStatic]
		private static FileStream fs;
		public static void Write(string path, DateTime date, DataView data, Column[] columns)
		{
			char zero = Convert.ToChar(0);
			fs = File.Create(path);
			try
			{
				WriteByte(3);
				WriteDate(date);
				WriteInt32(data.Count);
				WriteInt16(33 + columns.Length * 32);
				int length = 0;
				// Record length is one flag byte plus all field widths, so widths 10 and 8 give
				// 19. With no columns it stays 0.
				if(columns.Length != 0)
				{
					length++;
					foreach(Column column in columns)
						length += column.Length;
				}
			
				WriteInt16(length);
				for(int i = 12; i <= 31; i++) WriteByte(0);
				// From here length tracks each field's offset inside a record, starting after the
				// flag byte.
				length = 1;
				string name;
				foreach(Column column in columns)
				{
					name = column.Name;
					if(name.Length > 10) name = name.Substring(0, 10);
					WriteString(name.PadRight(10, zero));
					WriteByte(0);
					// The type must encode to exactly one byte to keep each descriptor at 32
					// bytes.
					WriteString(column.Type);
					WriteInt16(length);
					WriteByte(0);
					WriteByte(0);
					WriteByte(column.Length);
					WriteByte(column.DecimalCount);
					for(int i = 18; i <= 31; i++) WriteByte(0);
					length += column.Length;
				}
			
				// Read stops at this terminator.
				WriteByte(13);
				string value;
				int index, count, zeroCount;
				foreach(DataRowView rowView in data)
				{
					// A space flags the record as not deleted.
					WriteByte(32);
					foreach(Column column in columns)
					{
						// DBNull converts to an empty string, so null fields are written as
						// blanks.
						value = rowView[column.Identifier].ToString();
						if(column.Type == "N" && value.Length != 0)
						{
							// Decimal commas become dots. With DecimalCount 2, "3,5" becomes
							// "3.50", "7" becomes "7.0" and then "7.00", and "1.2345" is cut, not
							// rounded, to "1.23".
							value = value.Replace(',', '.');
							index = value.IndexOf('.');
							if(column.DecimalCount == 0)
							{
								if(index != -1) value = value.Substring(0, index);
							}
							else
							{
								if(index == -1)
								{
									value += ".0";
									index = value.Length - 2;
								}
							
								count = value.Length - index - 1;
								if(count > column.DecimalCount)
									value = value.Substring(0, index + 1 + column.DecimalCount);
								else
									for(zeroCount = count; zeroCount < column.DecimalCount; zeroCount++)
										value += "0";
							}
						}
						
						// Overlong values keep their left part. Numbers are right-aligned and
						// other values left-aligned, both padded with spaces.
						if(value.Length > column.Length) value = value.Substring(0, column.Length);
						if(column.Type == "N") WriteString(value.PadLeft(column.Length, ' '));
						else WriteString(value.PadRight(column.Length, ' '));
					}
				}
			
				// End-of-file marker.
				WriteByte(26);
			}
			finally
			{
				fs.Close();
			}
			// The timestamp is set after the stream is closed, so the final flush cannot overwrite
			// it.
			File.SetLastWriteTime(path, date);
		}
		
		/// <summary>
		/// Read and Write share this encoding, so files are decoded with the same encoding they
		/// were written with.
		/// </summary>
		private static Encoding encoding = Encoding.Default;
		
		private static void WriteByte(int value)
		{
			fs.WriteByte((byte)value);
		}
		
		private static void WriteInt16(int value)
		{
			byte[] buffer = BitConverter.GetBytes((short)value);
			fs.Write(buffer, 0, buffer.Length);
		}
		
		private static void WriteInt32(int value)
		{
			byte[] buffer = BitConverter.GetBytes(value);
			fs.Write(buffer, 0, buffer.Length);
		}
		
		private static void WriteDate(DateTime value)
		{
			// The year is stored as an offset from 2000 in one byte, so only years 2000 to 2255
			// survive a round trip through Read.
			WriteByte(value.Year - 2000);
			WriteByte(value.Month);
			WriteByte(value.Day);
		}
		
		private static void WriteString(string value)
		{
			byte[] buffer = encoding.GetBytes(value);
			fs.Write(buffer, 0, buffer.Length);
		}
		
		/// <summary>
		/// Returns yyyyMMdd text for a DateTime and an empty string for DBNull. Any other value
		/// fails at the cast.
		/// </summary>
		public static string Date(object value)
		{
			if(value != DBNull.Value)
				return ((DateTime)value).ToString("yyyyMMdd");
			else
				return "";
		}
	}
}
