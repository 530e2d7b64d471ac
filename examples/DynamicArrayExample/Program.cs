/*
 * Builds one record, prints its counts and extracted parts, then changes it in place with Replace,
 * Insert and Delete, printing after each step. Each later line therefore shows all earlier
 * changes. Show swaps the mark characters for ^, ] and \ only for printing.
 */
using System;
using DynamicArrayNamespace;

// Builds a record with field (254), value (253) and subvalue (252) marks and runs the library's jobs on it.
class Program {
  static string Show(string text) {
    return text.Replace((char)254, '^').Replace((char)253, ']').Replace((char)252, '\\');
  }

  static void Main() {
    var rec = new DynamicArray("NAME" + (char)254 + "B" + (char)253 + "D" + (char)253 + "F" + (char)252 + "G" + (char)254 + "1999") { ItemID = "K1" };
    Console.WriteLine("record " + rec.ItemID + ": " + Show(rec.ToString()));
    Console.WriteLine("Count(2): " + rec.Count(2) + ", DCount(2): " + rec.DCount(2));
    Console.WriteLine("ExtractString(2, 3, 2): " + rec.ExtractString(2, 3, 2) + ", Extract(2): " + Show(rec.Extract(2).ToString()));
    rec.Replace("X", 2, 2);
    Console.WriteLine("Replace(\"X\", 2, 2): " + Show(rec.ToString()));
    rec.Insert("C", 2, 2);
    Console.WriteLine("Insert(\"C\", 2, 2): " + Show(rec.ToString()));
    rec.Delete(2, 3);
    Console.WriteLine("Delete(2, 3): " + Show(rec.ToString()));
    Console.WriteLine("Oconv(\"MR2\", 3): " + rec.Oconv("MR2", 3) + ", Iconv(\"12.34\", \"MR2\", 4): " + rec.Iconv("12.34", "MR2", 4));
    Console.WriteLine("Value(2, 2): " + rec.Value(2, 2).StringValue);
    int pos;
    // Locate searches the values of field 2 with order code AL and writes a position to pos
    // whether or not the text is found.
    bool found = rec.Field(2).Locate("E", out pos, "AL");
    Console.WriteLine("Field(2).Locate(\"E\"): " + found + " at " + pos);
    Console.WriteLine("record: " + Show(rec.ToString()));
  }
}
