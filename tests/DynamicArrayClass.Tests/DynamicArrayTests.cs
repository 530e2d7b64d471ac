/*
 * Checks DynamicArray's behaviour through xUnit facts. Each record is written in readable form and
 * passed through R. Facts that edit a record build a fresh one from Record, so edits never carry
 * between facts. Within a fact the steps run in order, and each assertion sees the edits made
 * before it.
 */
using DynamicArrayNamespace;
using Xunit;

namespace DynamicArrayNamespace.Tests {

  public class DynamicArrayTests {

    // ^ is the field mark (254), ] the value mark (253), \ the subvalue mark (252).
    private static string R(string text) {
      return text.Replace('^', (char)254).Replace(']', (char)253).Replace('\\', (char)252);
    }

    /// <summary>
    /// Three fields. Field 2 holds values B, C and D\E, and the last of these splits into subvalues
    /// D and E.
    /// </summary>
    private const string Record = "A^B]C]D\\E^F";

    [Fact]
    public void BuildsARecordAndReadsItBack() {
      string text = R(Record);
      Assert.Equal(text, new DynamicArray(text).ToString());
      Assert.Equal(text, new DynamicArray(text.ToCharArray()).StringValue);
      var set = new DynamicArray { StringValue = text, ItemID = "K1" };
      Assert.Equal(text, set.ToString());
      Assert.Equal("K1", set.ItemID);

      // Bytes 0xFE and 0xFD become the field and value marks, so this reads as A^B]C.
      var bytes = new DynamicArray(new byte[] { 0x41, 0xFE, 0x42, 0xFD, 0x43 });
      Assert.Equal(2, bytes.Count());
      Assert.Equal(R("B]C"), bytes.ExtractString(2));
      Assert.Equal(R("A^B]C"), bytes.ToString());
    }

    [Fact]
    public void ReadsBackEmptyFirstFields() {
      Assert.Equal(R("^B"), new DynamicArray(R("^B")).ToString());
      var third = new DynamicArray();
      // Writing past the end pads with empty elements: field 3 needs two field marks before A, and
      // value 3 of field 2 needs one field mark and two value marks.
      third.Replace("A", 3);
      Assert.Equal(R("^^A"), third.ToString());
      var value = new DynamicArray();
      value.Replace("A", 2, 3);
      Assert.Equal(R("^]]A"), value.StringValue);
    }

    [Fact]
    public void CountsElementsAndMarks() {
      var rec = new DynamicArray(R(Record));
      // Count gives the number of elements and DCount the marks between them. Record's 2 field
      // marks give 3 fields, and value 3 of field 2 has 1 subvalue mark and 2 subvalues.
      Assert.Equal(3, rec.Count());
      Assert.Equal(2, rec.DCount());
      Assert.Equal(3, rec.Count(2));
      Assert.Equal(2, rec.DCount(2));
      Assert.Equal(2, rec.Count(2, 3));
      Assert.Equal(1, rec.DCount(2, 3));
    }

    [Fact]
    public void ExtractsElements() {
      var rec = new DynamicArray(R(Record));
      Assert.Equal("C", rec.ExtractString(2, 2));
      Assert.Equal("E", rec.ExtractString(2, 3, 2));
      // Extract returns the element as its own record with each mark raised one level, so B]C]D\E
      // becomes B^C^D]E. Length counts marks too: 7 for B]C]D\E and 3 for D\E.
      Assert.Equal(R("B^C^D]E"), rec.Extract(2).ToString());
      Assert.Equal(R("D^E"), rec.Extract(2, 3).ToString());
      Assert.Equal(7, rec.Length(2));
      Assert.Equal(3, rec.Length(2, 3));
    }

    [Fact]
    public void ReplacesElements() {
      var rec = new DynamicArray(R(Record));
      rec.Replace("X", 2, 2);
      Assert.Equal(R("A^B]X]D\\E^F"), rec.ToString());
      // Field 2 has three values, so an empty value 4 is added before Y.
      rec.Replace("Y", 2, 5);
      Assert.Equal(R("A^B]X]D\\E]]Y^F"), rec.ToString());
      // Position -1 appends after the last element.
      rec.Replace("Z", 3, -1);
      rec.Replace("W", 4);
      rec.Replace("V", -1);
      Assert.Equal(R("A^B]X]D\\E]]Y^F]Z^W^V"), rec.ToString());
    }

    [Fact]
    public void InsertsElements() {
      string[][] cases = {
        new[] { "2,-1", "A^B]C]D\\E]X^F" },
        new[] { "2,5", "A^B]C]D\\E]]X^F" },
        new[] { "3,2", "A^B]C]D\\E^F]X" },
        new[] { "1,2", "A]X^B]C]D\\E^F" },
        new[] { "2,2", "A^B]X]C]D\\E^F" },
        new[] { "2,3,2", "A^B]C]D\\X\\E^F" },
        new[] { "2", "A^X^B]C]D\\E^F" },
        new[] { "-1", "A^B]C]D\\E^F^X" },
      };
      foreach (string[] c in cases) {
        var rec = new DynamicArray(R(Record));
        // Positions are parsed from the comma-separated text. Inserting at an existing position
        // moves the old element right.
        rec.Insert("X", System.Array.ConvertAll(c[0].Split(','), int.Parse));
        Assert.Equal(R(c[1]), rec.ToString());
      }
      var el = new DynamicArray(R("A^B]C^F"));
      // The view returned by Value writes through to its record.
      el.Value(2, -1).Insert("X");
      Assert.Equal(R("A^B]C]X^F"), el.ToString());
      Assert.Equal(3, el.Count(2));
    }

    [Fact]
    public void DeletesAndRemovesElements() {
      var rec = new DynamicArray(R(Record));
      rec.Delete(2, 2);
      Assert.Equal(R("A^B]D\\E^F"), rec.ToString());
      // Remove deletes as Delete does and also returns the text it took out.
      Assert.Equal("D", rec.Remove(2, 2, 1));
      Assert.Equal(R("A^B]E^F"), rec.ToString());
      rec.Delete(1);
      Assert.Equal(R("B]E^F"), rec.ToString());
    }

    [Fact]
    public void ConvertsForOutput() {
      Assert.Equal("19.99", DynamicArray.OconvStr("1999", "MR2"));
      // -EDI drops trailing zeros, and -O turns zero into empty text.
      Assert.Equal("19.5", DynamicArray.OconvStr("1950", "MR2-EDI"));
      Assert.Equal("12.5", DynamicArray.OconvStr("12.50", "N-EDI"));
      Assert.Equal("0", DynamicArray.OconvStr("0", "N-EDI"));
      Assert.Equal("", DynamicArray.OconvStr("0", "N-EDI-O"));
      // Times are seconds past midnight: 46800 is 13 hours, and 46805 adds 5 seconds.
      Assert.Equal("1:00\u202FPM", DynamicArray.OconvStr("46800", "MT"));
      Assert.Equal("1:00\u202FPM", DynamicArray.OconvStr("46800", "MTH"));
      Assert.Equal("1:00:05\u202FPM", DynamicArray.OconvStr("46805", "MTS"));
      // Day 1 is 01/01/1968 and day 0 is 12/31/1967.
      Assert.Equal("01/01/1968", DynamicArray.OconvStr("1", "D4/"));
      Assert.Equal("01/01/68", DynamicArray.OconvStr("1", "D2/"));
      Assert.Equal("19671231", DynamicArray.OconvStr("0", "YYYYMMDD"));
      Assert.Equal("19.99", new DynamicArray(R("A^1999")).Oconv("MR2", 2));
      var culture = System.Globalization.CultureInfo.CurrentCulture;
      // Under de-DE the decimal point stays a dot, and converting leaves the culture unchanged.
      // The old culture is restored at the end.
      System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
      Assert.Equal("19.99", DynamicArray.OconvStr("1999", "MR2"));
      Assert.Equal("de-DE", System.Globalization.CultureInfo.CurrentCulture.Name);
      System.Globalization.CultureInfo.CurrentCulture = culture;
    }

    [Fact]
    public void ConvertsForInputAndStores() {
      var rec = new DynamicArray("");
      // Iconv returns the internal form and also stores it in the given field, as the final check
      // shows.
      Assert.Equal("1999", rec.Iconv("19.99", "MR2", 1));
      Assert.Equal("115", rec.Iconv("1.15", "MR2", 2));
      Assert.Equal("29", rec.Iconv("0.29", "MR2", 3));
      Assert.Equal("12345", rec.Iconv("123.45", "MR2", 4));
      Assert.Equal("46805", rec.Iconv("13:00:05", "MT", 5));
      Assert.Equal("1", rec.Iconv("01/01/1968", "D", 6));
      // Blank input gives empty text, and the record still ends at field 6 with no mark added for
      // field 7.
      Assert.Equal("", rec.Iconv("  ", "MR2", 7));
      Assert.Equal(R("1999^115^29^12345^46805^1"), rec.ToString());
    }

    [Fact]
    public void AccessesElements() {
      // Marks 251 and 250 add two levels below the subvalue, which TextValue and SubTextValue
      // reach.
      var rec = new DynamicArray(R("A^B]C]D\\E\\P") + (char)251 + "Q" + (char)250 + "T");
      Assert.Equal(3, rec.Field(2).count);
      Assert.Equal("C", rec.Value(2, 2).StringValue);
      string sub = rec.SubValue(2, 3, 3);
      Assert.Equal("P" + (char)251 + "Q" + (char)250 + "T", sub);
      Assert.Equal("Q" + (char)250 + "T", rec.TextValue(2, 3, 3, 2).ToString());
      Assert.Equal("T", rec.SubTextValue(2, 3, 3, 2, 2).ToString());
      Assert.Equal(5, rec.SubValue(2, 3, 3).Length());

      rec = new DynamicArray(R(Record));
      rec.Value(2, 2).StringValue = "Y";
      // Position -1 names a new value after D\E, so Z is appended rather than overwriting it.
      // Insert then puts X before B, and deleting field 1 moves field 2 first.
      var last = rec.Value(2, -1);
      last.Replace("Z");
      Assert.Equal("Z", last.ToString());
      var first = rec.Value(2, 1);
      first.Insert("X");
      Assert.Equal("X", first.StringValue);
      rec.Field(1).Del();
      Assert.Equal(R("X]B]Y]D\\E]Z^F"), rec.ToString());
    }

    [Fact]
    public void LocatesText() {
      // Fields 1 and 3 are ascending and fields 2 and 4 descending.
      var rec = new DynamicArray(R("B]D]F^F]D]B^2]10]30^30]10]2"));
      int pos;
      Assert.True(rec.Field(1).Locate("D", out pos));
      Assert.Equal(2, pos);
      (string text, int field, string order, int pos)[] cases = {
        ("C", 1, "AL", 2), ("C", 1, "A", 2), ("C", 1, "XY", 2), ("G", 1, "AL", 4),
        ("E", 2, "DL", 2), ("E", 2, "D", 2), ("9", 3, "AR", 2), ("9", 3, "AL", 4), ("9", 4, "DR", 3),
        ("A", 5, "AL", 1),
      };
      // A failed Locate still sets pos to where the text would go. With AR, 9 falls between 2 and
      // 10. With AL it compares as text and lands after 30. A and XY place C as AL does.
      foreach (var c in cases) {
        Assert.False(rec.Field(c.field).Locate(c.text, out pos, c.order));
        Assert.Equal(c.pos, pos);
      }
    }

    [Fact]
    public void MissingOrUnconvertibleGivesEmptyOrUnchanged() {
      var rec = new DynamicArray(R(Record));
      Assert.Equal(0, rec.Count(4));
      Assert.Equal(0, rec.Count(2, 5));
      Assert.Equal(0, new DynamicArray("").Count());
      Assert.Equal("", rec.ExtractString(4));
      Assert.Equal("", rec.ExtractString(2, 5));
      Assert.Equal("abc", DynamicArray.OconvStr("abc", "MR2"));
      Assert.Equal("abc", DynamicArray.OconvStr("abc", "D4/"));
      Assert.Equal("1999", DynamicArray.OconvStr("1999", "XX"));
    }
  }
}
