/*
 * Stores a delimited string as a list of char arrays, one per top-level field split on char 254,
 * and reads or edits nested elements addressed by 1-based index paths. Each deeper level uses the
 * next lower char as its separator: for a path index at depth i the separator is 254 minus i. Each
 * public method shifts the caller's path to 0-based with adjustFields, calls a private worker that
 * walks one field's chars with getSubIndex to find the element's Start..End span, then restores
 * the path with reverseAdjustFields. The shared adjust counter keeps nested public calls from
 * shifting the same path twice. DynamicArrayElement binds an array to one path and caches its
 * text, while OconvStr and Iconv convert between stored numeric forms and display forms.
 */
using System;

namespace DynamicArrayNamespace {

  #region "DYNAMIC ARRAY Class"
  public class DynamicArray : IDisposable {

    /// <summary>
    /// Lookup table mapping each code 0..255 to the char with the same code; separators are read as
    /// ascii[startChar - depth]. Every constructor fills it through Initialize.
    /// </summary>
    private char[] ascii;
    /// <summary>
    /// Nesting depth of public calls. Only the outermost call (depth 1) shifts the path to 0-based
    /// and back. The catch blocks reset it to 0 so that a thrown error does not leave later calls
    /// treated as nested.
    /// </summary>
    private int adjust;
    /// <summary>
    /// Fixed en-US culture with user overrides off, so parsing and formatting give the same result
    /// on any machine.
    /// </summary>
    private static readonly System.Globalization.CultureInfo _engCulture = new System.Globalization.CultureInfo("en-US", false);
    /// <summary>
    /// Top-level separator; it has the same code as startChar.
    /// </summary>
    private static readonly char AM = Convert.ToChar(254);

    /// <summary>
    /// One entry per top-level field, stored without its separator. Entries can be null where
    /// AddField padded a gap, and GetField treats those as empty.
    /// </summary>
    private System.Collections.Generic.List<char[]> _fields;
    /// <summary>
    /// Separator code of the top level. The separator for path depth i is startChar - i, so depth 1
    /// uses 253 and depth 2 uses 252.
    /// </summary>
    private byte startChar = 254;

    public DynamicArray() {
      _fields = new System.Collections.Generic.List<char[]>();
      Initialize();
    }

    private void Initialize() {
      ascii = new char[256];

      for (int i = 0; i < 256; i++) {
        ascii[i] = Convert.ToChar(i);
      }

    }

    /// <summary>
    /// Split keeps empty pieces, so "a", AM, AM, "b" gives three fields with an empty middle one,
    /// and an empty string gives one empty field.
    /// </summary>
    public DynamicArray(string dynamicString) {
      SplitStringOnFields(dynamicString);
      Initialize();
    }

    /// <summary>
    /// With clearFields false the pieces are appended to the existing fields; callers here use the
    /// default.
    /// </summary>
    private void SplitStringOnFields(string dynamicString, bool clearFields = true) {
      if (clearFields)
        NewFields();

      foreach (string item in dynamicString.Split(AM)) {
        AddField(item.ToCharArray());
      }
    }

    private void NewFields() {
      _fields = new System.Collections.Generic.List<char[]>();
    }
    private void AddField(int pos, string value) {
      AddField(pos, value.ToCharArray());
    }
    /// <summary>
    /// Pads with nulls until Count equals pos and then appends, so arr lands at index pos. For
    /// example, Count 2 and pos 4 adds nulls at 2 and 3, then arr at 4. If pos is already below
    /// Count, arr simply goes at the end.
    /// </summary>
    private void AddField(int pos, char[] arr) {
      while (_fields.Count < pos) {
        _fields.Add(null);
      }
      _fields.Add(arr);
    }
    private void AddField(char[] arr) {
      _fields.Add(arr);
    }
    /// <summary>
    /// Inside the list the existing fields move up by one; past the end the list is padded and arr
    /// is appended at pos.
    /// </summary>
    private void InsertField(int pos, char[] arr) {
      if (_fields.Count > pos) {
        _fields.Insert(pos, arr);
      }
      else {
        AddField(pos, arr);
      }
    }

    /// <summary>
    /// Overwrites the field in place, or pads and appends when pos is past the end.
    /// </summary>
    private void ReplaceField(int pos, char[] arr) {
      if (_fields.Count > pos) {
        _fields[pos] = arr;
      }
      else {
        AddField(pos, arr);
      }

    }

    /// <summary>
    /// Returns the removed field's text, or "" when pos is past the end and nothing is removed.
    /// </summary>
    private string RemoveField(int pos) {
      string s = "";
      if (_fields.Count > pos) {
        s = new string(_fields[pos]);
        _fields.RemoveAt(pos);
      }

      return s;
    }
    /// <summary>
    /// Initialize the DynamicArray with DynamicByte Data
    /// </summary>
    /// <param name="dynamicBytes"></param>
    public DynamicArray(byte[] dynamicBytes) {
      // Latin1 maps each byte to the char with the same code, so byte 254 becomes the top-level
      // separator.
      SplitCharArrayOnFields(System.Text.Encoding.Latin1.GetChars(dynamicBytes));
      Initialize();
    }

    /// <summary>
    /// Unlike the string split, the last piece is added only when it is non-empty. So "a", AM, "b",
    /// AM gives two fields, and an empty array gives no fields at all.
    /// </summary>
    private void SplitCharArrayOnFields(char[] arr, bool clearFields = true) {
      if (clearFields)
        NewFields();

      var f = new System.Collections.Generic.List<char>();
      foreach (var item in arr) {
        if (item == AM) {
          AddField(f.ToArray());
          f = new System.Collections.Generic.List<char>();
        }
        else {
          f.Add(item);
        }
      }
      if (f.Count > 0)
        AddField(f.ToArray());
    }

    /// <summary>
    /// Initialize the DynamicArray with DynamicChar Data
    /// </summary>
    /// <param name="dynamicChars"></param>
    public DynamicArray(char[] dynamicChars) {
      SplitCharArrayOnFields(dynamicChars);
      Initialize();
    }

    public string ItemID { get; set; }
    /// <summary>
    /// Joins the fields with AM; null gaps become empty text, so padded positions appear as
    /// consecutive separators.
    /// </summary>
    public override string ToString() {
      var result = new System.Text.StringBuilder();
      int n = 0;
      foreach (char[] item in _fields) {
        if (n++ > 0) {
          result.Append(AM);
        }

        if (item == null) {
          result.Append("");
        }
        else {
          result.Append(new string(item));
        }
      }
      return result.ToString();
    }

    public string StringValue {
      get {
        return ToString();
      }
      set {
        // Replaces every field with the split of the new text.
        SplitStringOnFields(value);
      }
    }

    /// <summary>
    /// Works on a shifted copy from adjustFieldsNew, so neither the caller's array nor adjust
    /// changes. Returns the number of separators one level below the path, which is the element
    /// count minus one. For example, field 1 holding "a", 253, "b", 253, "c" gives 2.
    /// </summary>
    public int DCount(params int[] fields) {

      try {
        int[] newFields = adjustFieldsNew(fields);
        return privateDCount(newFields);
      }
      catch {
        adjust = 0;
        return 0;
      }
    }

    /// <summary>
    /// Takes a 0-based path, narrows to its span, then counts the separator one level deeper
    /// (startChar - fields.Length). An empty path returns the top-level separator count, Count - 1.
    /// </summary>
    private int privateDCount(params int[] fields) {
      if (fields.Length == 0)
        return _fields.Count - 1;

      char[] data = GetField(fields[0]);
      var index = new Index(0, data.Length - 1);
      int result;

      for (int i = 1; i < fields.Length; i++) {
        index = getSubIndex(index, fields[i], (byte)(startChar - i), data);
      }

      result = 0;

      for (int i = index.Start; i <= index.End; i++) {
        if (data[i] == ascii[startChar - fields.Length]) result++;
      }

      return result;
    }

    /// <summary>
    /// Element count is separator count plus one, except that a single empty element counts as 0. A
    /// field "a", 253, "b" gives 2, and an empty field gives 0. A path past the end makes
    /// getSubIndex throw, and the catch returns 0.
    /// </summary>
    public int Count(params int[] fields) {

      try {
        if (_fields.Count == 0) return 0;
        adjustFields(fields);
        int result = privateDCount(fields) + 1;
        if (result == 1) {
          if (privateExtractString(fields) == "")
            result = 0;
        }

        reverseAdjustFields(fields);

        return result;
      }
      catch {
        adjust = 0;
        return 0;
      }
    }

    /// <summary>
    /// Same as Remove, but the removed text is discarded.
    /// </summary>
    public void Delete(params int[] fields) {
      try {
        adjustFields(fields);
        privateRemove(fields);
        reverseAdjustFields(fields);
      }
      catch {
        adjust = 0;
      }
    }

    public void Dispose() {
      // After this, any method that reads _fields meets a null list.
      _fields = null;
    }

    /// <summary>
    /// Returns a new array whose top level is the addressed element. On an error it returns an
    /// array with one empty field.
    /// </summary>
    public DynamicArray Extract(params int[] fields) {
      try {
        adjustFields(fields);
        DynamicArray result = privateExtract(fields);
        reverseAdjustFields(fields);
        return result;
      }
      catch {
        adjust = 0;
        return new DynamicArray(string.Empty);
      }
    }

    /// <summary>
    /// The extracted text still uses deeper separators. Each is raised fields.Length levels so that
    /// the element's children become top-level fields: for a one-index path, 253 becomes 254 and
    /// 252 becomes 253. The ascending loop matters because each target char was already cleared by
    /// the previous step, so no char is moved twice.
    /// </summary>
    private DynamicArray privateExtract(params int[] fields) {
      var result = new System.Text.StringBuilder(privateExtractString(fields));
      for (int i = 0; i < 50; i++) {
        result = result.Replace(Convert.ToChar(startChar - fields.Length - i), Convert.ToChar(startChar - i));
      }

      return new DynamicArray(result.ToString());
    }

    public string ExtractString(params int[] fields) {
      try {
        adjustFields(fields);
        string result = privateExtractString(fields);
        reverseAdjustFields(fields);
        return result;
      }
      catch {
        adjust = 0;
        return string.Empty;
      }
    }

    /// <summary>
    /// Narrows to the path's span and returns it with trailing copies of char startChar -
    /// fields.Length - 1 trimmed. Any error, including a path past the end, returns "".
    /// </summary>
    private string privateExtractString(params int[] fields) {
      try {
        if (fields.Length == 0)
          return ToString();

        char[] data = GetField(fields[0]);
        var index = new Index(0, data.Length - 1);

        for (int i = 1; i < fields.Length; i++) {
          index = getSubIndex(index, fields[i], (byte)(startChar - i), data);
        }

        // An empty span has End = Start - 1, which gives a zero-length string.
        string result = new string(data, index.Start, index.End - index.Start + 1);

        return result.TrimEnd(Convert.ToChar(startChar - fields.Length - 1));
      }
      catch {
        return "";
      }
    }

    public void Insert(string value, params int[] fields) {
      try {
        adjustFields(fields);
        privateInsert(value, fields);
        reverseAdjustFields(fields);
      }
      catch {
        adjust = 0;
      }
    }

    /// <summary>
    /// A one-index path inserts a whole field, or appends it when the index is -1. Longer paths
    /// walk each level. If an index exceeds that level's separator count, separators are padded up
    /// to the position; otherwise the old element is pushed one place later.
    /// </summary>
    private void privateInsert(string value, params int[] fields) {

      if (fields.Length == 0) return;
      // A last index of -1 means append after the last element of that level.
      bool ignoreIndex = (fields[fields.Length - 1] == -1);
      if (fields.Length == 1) {
        if (ignoreIndex) {
          AddField(value.ToCharArray());
        }
        else {
          InsertField(fields[0], value.ToCharArray());
        }
        return;
      }

      char[] data = GetField(fields[0]);
      var dcountArray = new System.Collections.Generic.List<int>() { fields[0] };
      var index = new Index(0, data.Length - 1);

      int e, dcount;
      for (e = 1; e < fields.Length; e++) {
        dcount = privateDCount(dcountArray.ToArray());
        if (fields[e] <= dcount) {
          // Navigate to the proper location to insert the data.
          index = getSubIndex(index, fields[e], (byte)(startChar - e), data);

          // Narrow down the dynamic array from the dynamic array.
          dcountArray.Add(fields[e]);
        }
        else {
          var newStr = new System.Text.StringBuilder();
          // Adding fields[e] - dcount separators lifts the element count to fields[e] + 1, so the
          // value lands at index fields[e]. Each deeper index adds its own count of separators
          // inside the new element. For example, field "a" with an insert at {0, 2} becomes "a",
          // 253, 253, value.
          for (int i = 0; i < fields[e] - dcount; i++) {
            newStr.Append(ascii[startChar - e]);
          }

          for (int i = e + 1; i < fields.Length; i++) {
            for (int j = 0; j < fields[i]; j++) {
              newStr.Append(ascii[startChar - i]);
            }
          }

          newStr.Append(value);

          // Prepends the current text of the parent element and writes it back through public
          // Replace. Because adjust is already above 0, the path is not shifted again.
          string strPotArray = privateExtractString(dcountArray.ToArray());
          newStr.Insert(0, strPotArray);
          Replace(newStr.ToString(), dcountArray.ToArray());
          return;
        }
      }

      if (ignoreIndex) {

        // Replaces the -1 with the current element count at that level (separators + 1), which is
        // one past the end, then calls Insert again so the padding branch appends one separator
        // and the value.
        dcountArray.Clear();
        dcountArray.AddRange(fields);
        dcountArray.RemoveAt(dcountArray.Count - 1);
        fields[fields.Length - 1] = privateDCount(dcountArray.ToArray()) + 1;
        Insert(value, fields);
        return;
      }

      // Joins value, the addressed level's separator and the element's current text, so the old
      // element moves one position later. For example, field "a", 253, "b" with "x" inserted at
      // {0, 1} gives "a", 253, "x", 253, "b". An empty element is simply filled, with no separator
      // added.
      string potArr = privateExtractString(fields);
      string matchChar = ascii[startChar - fields.Length + 1].ToString(_engCulture);
      string newArr = value;
      if (potArr.Length > 0) {
        newArr = newArr + matchChar + potArr;
      }

      Replace(newArr, fields);
    }

    public int Length(params int[] fields) {
      try {
        adjustFields(fields);
        int result = privateLength(fields);
        reverseAdjustFields(fields);
        return result;
      }
      catch {
        adjust = 0;
        return 0;
      }
    }
    /// <summary>
    /// Char count of the span. An empty path measures the joined string, and a one-index path
    /// measures the whole field including its inner separators.
    /// </summary>
    private int privateLength(params int[] fields) {
      if (fields.Length == 0)
        return ToString().Length;

      if (fields.Length == 1)
        return GetField(fields[0]).Length;

      char[] data = GetField(fields[0]);
      var index = new Index(0, data.Length - 1);

      for (int i = 1; i < fields.Length; i++) {
        index = getSubIndex(index, fields[i], (byte)(startChar - i), data);
      }

      return index.End - index.Start + 1;
    }

    public string Remove(params int[] fields) {
      try {
        adjustFields(fields);
        string result = privateRemove(fields);
        reverseAdjustFields(fields);
        return result;
      }
      catch {
        adjust = 0;
        return string.Empty;
      }
    }
    /// <summary>
    /// Returns the removed text and also removes one adjacent separator of the same level so the
    /// neighbours do not merge. The first element takes the separator after it, the last takes the
    /// one before it, and a middle element prefers the one before. "a", 253, "b", 253, "c" with
    /// index 1 removed becomes "a", 253, "c".
    /// </summary>
    private string privateRemove(params int[] fields) {
      if (fields.Length == 1)
        return RemoveField(fields[0]);

      char[] data = GetField(fields[0]);
      var index = new Index(0, data.Length - 1);

      for (int i = 1; i < fields.Length; i++) {
        index = getSubIndex(index, fields[i], (byte)(startChar - i), data);
        // An empty span before the last level means the path runs into an empty element, so
        // nothing is removed.
        if (index.Start > index.End && i < fields.Length - 1)
          return "";
      }

      string result = new string(data, index.Start, (index.End - index.Start + 1));
      char am = ascii[startChar - fields.Length + 1];

      if (index.Start == 0 && index.End < data.Length - 1 && data[index.End + 1] == am) {
        index.End++;
      }
      else if (index.Start > 0 && index.End == data.Length - 1 && data[index.Start - 1] == am) {
        index.Start--;
      }
      else if (index.Start > 0 && index.End < data.Length - 1) {
        char previous = data[index.Start - 1];
        char next = data[index.End + 1];
        if (previous == am)
          index.Start--;
        else if (next == am)
          index.End++;
      }

      int count = index.End - index.Start + 1;
      // Copies the chars before Start, then the chars after the widened span, shifted down by
      // count.
      var newChars = new char[data.Length - count];

      for (int i = 0; i < index.Start; i++) {
        newChars[i] = data[i];
      }

      for (int i = index.Start; i < newChars.Length; i++) {
        newChars[i] = data[i + count];
      }

      ReplaceField(fields[0], newChars);

      return result;
    }

    public void Replace(string value, params int[] fields) {
      try {
        adjustFields(fields);
        privateReplace(value, fields);
        reverseAdjustFields(fields);
      }
      catch {
        adjust = 0;
      }
    }
    /// <summary>
    /// Never returns null: an empty list, an index past the end, or a padded gap all give an empty
    /// array.
    /// </summary>
    private char[] GetField(int index) {
      if (_fields.Count == 0) return new char[0];
      if (_fields.Count <= index) return new char[0];
      char[] result = _fields[index];
      if (result == null) return new char[0];
      return result;
    }
    /// <summary>
    /// Like privateDCount, but returns -1 for an empty list, an empty field or an empty span. This
    /// lets privateReplace tell an empty element apart from one holding a single element. An empty
    /// path returns Count, not Count - 1.
    /// </summary>
    private int privateDCount2(params int[] fields) {
      if (_fields.Count == 0)
        return -1;

      if (fields.Length == 0)
        return _fields.Count;

      char[] data = GetField(fields[0]);
      if (data.Length == 0)
        return -1;

      var index = new Index(0, data.Length - 1);
      int result;
      bool notempty;

      for (int i = 1; i < fields.Length; i++) {
        index = getSubIndex(index, fields[i], (byte)(startChar - i), data);
      }

      result = 0;
      notempty = false;

      for (int i = index.Start; i <= index.End; i++) {
        notempty = true;
        if (data[i] == ascii[startChar - fields.Length]) result++;
      }

      if (!notempty) result = -1;

      return result;
    }
    /// <summary>
    /// An empty path replaces the whole array with one field, and -1 at the top level appends a
    /// field. Deeper paths walk each level. An index past the end pads separators: at the first
    /// level the field is rebuilt as old text, padding and value; deeper down the padding and value
    /// are spliced in right after the current span.
    /// </summary>
    private void privateReplace(string value, params int[] fields) {
      if (fields.Length == 0) {
        NewFields();
        AddField(value.ToCharArray());
        return;
      }

      if (fields[0] == -1) fields[0] = _fields.Count;
      char[] data = GetField(fields[0]);

      if (fields.Length == 1) {
        ReplaceField(fields[0], value.ToCharArray());
        return;
      }

      var dcountArray = new System.Collections.Generic.List<int>() { fields[0] };
      var index = new Index(0, data.Length - 1);

      for (int e = 1; e < fields.Length; e++) {
        int dcount = privateDCount2(dcountArray.ToArray());
        // -1 at any level resolves to one past the last element.
        if (fields[e] == -1) {
          fields[e] = dcount + 1;
        }

        if (fields[e] <= dcount) {
          // Navigate to the proper location to insert the data.
          index = getSubIndex(index, fields[e], (byte)(startChar - e), data);

          // Narrow down the dynamic array from the dynamic array.
          dcountArray.Add(fields[e]);
        }
        else {
          // An empty element counts as having 0 separators, so index 1 gets one separator: an
          // empty field set at {0, 1} becomes 253 followed by the value.
          if (dcount < 0) dcount = 0;
          var newStr = new System.Text.StringBuilder();
          char cs = ascii[startChar - e];
          for (int i = 0; i < fields[e] - dcount; i++) {
            newStr.Append(cs);
          }

          for (int i = e + 1; i < fields.Length; i++) {
            for (int j = 0; j < fields[i]; j++) {
              newStr.Append(ascii[startChar - i]);
            }
          }

          newStr.Append(value);
          if (e == 1) {
            newStr.Insert(0, data);
            value = newStr.ToString();
            ReplaceField(fields[0], value.ToCharArray());
            return;
          }
          else {
            // Sets an empty span just after the current one, so the splice below inserts without
            // removing anything.
            index.Start = index.End + 1;
            value = newStr.ToString();
            break;
          }
        }
      }

      // Splices the new text in place of the span. For example, data "a", 253, "b" with span 2..2
      // and value "xy" gives 3 - 1 + 2 = 4 chars.
      int count = index.End - index.Start + 1;
      var newChars = new char[data.Length - count + value.Length];

      for (int i = 0; i < index.Start; i++) {
        newChars[i] = data[i];
      }

      for (int i = 0; i < value.Length; i++) {
        newChars[index.Start + i] = value[i];
      }

      for (int i = index.Start + value.Length; i < newChars.Length; i++) {
        newChars[i] = data[i + count - value.Length];
      }

      ReplaceField(fields[0], newChars);
    }
    /// <summary>
    /// <para>
    ///     The Oconv method converts the internal representation of an item to its printable/displayed representation.
    /// </para>
    /// </summary>
    /// <param name="Conversion">Conversion code.</param>
    /// <returns>a string.</returns>
    public static string OconvStr(string Instring, string Conversion) {
      string partToReturn = Instring;
      // Switches the thread to en-US so the parses without an explicit culture read "." as the
      // decimal point. The finally block restores the caller's culture on every return or
      // exception.
      var callerCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
      try {
        System.Threading.Thread.CurrentThread.CurrentCulture = _engCulture;
        switch (Conversion) {
          // The input is in hundredths: "12345" becomes 123.45 and prints "123.45". Non-numeric
          // input comes back unchanged.
          case "MR2":
            double doublenumber;
            if (double.TryParse(Instring, out doublenumber)) {
              doublenumber = doublenumber / 100;
              return doublenumber.ToString("#####0.00");
            }
            else
              return partToReturn;

          // "12345" gives EdiMoney(123.45), which is "123.45"; "12000" gives 120.00, trimmed to
          // "120".
          case "MR2-EDI":
            double cents;
            if (double.TryParse(Instring, out cents))
              return EdiMoney(cents / 100);
            else
              return partToReturn;

          case "N-EDI":
            double requiredNumber;
            // NumberStyles.Any also accepts thousands separators, a currency symbol, parentheses
            // and exponents.
            if (double.TryParse(Instring, System.Globalization.NumberStyles.Any, _engCulture, out requiredNumber))
              return EdiNumber(requiredNumber, true);
            else
              return partToReturn;

          case "N-EDI-O":
            double optionalNumber;
            if (double.TryParse(Instring, System.Globalization.NumberStyles.Any, _engCulture, out optionalNumber))
              return EdiNumber(optionalNumber, false);
            else
              return partToReturn;

          // The input is seconds since midnight. Dividing by 86400 gives a fraction of a day that
          // FromOADate turns into a time of day, so 3600 gives 1:00 AM.
          case "MT":
            double nsecond;
            if (double.TryParse(Instring, out nsecond))
              return DateTime.FromOADate(nsecond / 86400).ToShortTimeString();
            else
              return partToReturn;

          case "MTH":
            double nhour;
            if (double.TryParse(Instring, out nhour))
              return DateTime.FromOADate(nhour / 86400).ToShortTimeString();
            else
              return partToReturn;

          case "MTS":
            double nsec;
            if (double.TryParse(Instring, out nsec))
              return DateTime.FromOADate(nsec / 86400).ToLongTimeString();
            else
              return partToReturn;
          // The input is a day count that GetDate converts to a calendar date in the given
          // pattern.
          case "D4/":
            return GetDate(Instring, @"MM\/dd\/yyyy");

          case "D2/":
            return GetDate(Instring, @"MM\/dd\/yy");

          case "YYYYMMDD":
            return GetDate(Instring, "yyyyMMdd");

          default:
            return partToReturn;
        }
      }
      catch {
        // Any exception returns the input unchanged.
        return partToReturn;
      }
      finally {
        System.Threading.Thread.CurrentThread.CurrentCulture = callerCulture;
      }
    }

    /// <summary>
    /// Adds the day count, fractions included, to a fixed base date, so 1 gives the following day.
    /// A count whose result is out of range makes AddDays throw, and the input is returned as is.
    /// </summary>
    private static string GetDate(string data, string format) {
      string partToReturn = data;
      double dnumber;
      if (double.TryParse(data, out dnumber)) {
        var zdate = new DateTime(1967, 12, 31);
        try {
          zdate = zdate.AddDays(dnumber);
          return zdate.ToString(format);
        }
        catch {
          return partToReturn;
        }
      }
      else
        return partToReturn;
    }

    /// <summary>
    /// Formats to two decimals, then trims trailing zeros, the point and leading zeros, so 0.50
    /// becomes ".5". Magnitudes below 0.01 return "0".
    /// </summary>
    private static string EdiMoney(double dnumber) {
      string partToReturn = dnumber.ToString("#####0.00");
      if (Math.Abs(dnumber) >= .01) {
        partToReturn = partToReturn.TrimEnd('0');
        partToReturn = partToReturn.TrimEnd('.');

        while (partToReturn.Substring(0, 1) == "0") {
          partToReturn = partToReturn.Substring(1);
        }

        return partToReturn;
      }
      else
        return "0";
    }

    /// <summary>
    /// The '#' placeholders drop leading and trailing zeros, so 1.5 gives "1.5" and 0.25 gives
    /// ".25". Zero formats as "", which becomes "0" only when a value is required.
    /// </summary>
    private static string EdiNumber(double dnumber, bool required) {
      string partToReturn = dnumber.ToString("########.########");
      if (required && partToReturn == "")
        return "0";
      else
        return partToReturn;
    }

    /// <summary>
    /// Unlike most public methods, errors are rethrown after adjust is reset.
    /// </summary>
    public string Oconv(string Conversion, params int[] fields) {
      try {
        adjustFields(fields);
        string result = privateOconv(Conversion, fields);
        reverseAdjustFields(fields);
        return result;
      }
      catch {
        adjust = 0;
        throw;
      }
    }
    private string privateOconv(string Conversion = "", params int[] fields) {
      return OconvStr(privateExtractString(fields), Conversion);
    }


    /// <summary>
    /// Convert - to return converted or not convert if error occurs
    /// </summary>
    /// <param name="Instring">String to be converted</param>
    /// <param name="Conversion">Conversion code</param>
    /// <returns></returns>
    public string Iconv(string Instring, string Conversion, params int[] fields) {
      try {
        adjustFields(fields);
        string result = privateIconv(Instring, Conversion, fields);
        reverseAdjustFields(fields);
        return result;
      }
      catch {
        adjust = 0;
        throw;
      }
    }
    /// <summary>
    /// Converts the trimmed input and stores it at the path. MR2 turns "123.45" into "12345", MT
    /// turns "1:30 PM" into "48600", and D turns a date into a day count from the base date
    /// (fractional if a time is given). Unknown codes or unparsable input store the trimmed text
    /// unchanged. Blank input returns "" and stores nothing.
    /// </summary>
    private string privateIconv(string Instring, string Conversion = "", params int[] fields) {
      Instring = Instring.Trim();
      if (Instring == string.Empty)
        return string.Empty;

      string partToReturn = Instring;

      switch (Conversion) {
        case "MR2":
          double doublenumber;
          if (double.TryParse(Instring, System.Globalization.NumberStyles.Number, _engCulture, out doublenumber)) {
            partToReturn = Math.Round(doublenumber * 100).ToString(_engCulture);
          }
          break;

        case "MT":
          DateTime theTime;
          if (DateTime.TryParse(Instring, _engCulture, System.Globalization.DateTimeStyles.None, out theTime)) {
            partToReturn = ((theTime.Hour * 3600) + (theTime.Minute * 60) + theTime.Second).ToString(_engCulture);
          }
          break;

        case "D":
          var zdate = new DateTime(1967, 12, 31);
          DateTime dt;
          if (DateTime.TryParse(Instring, _engCulture, System.Globalization.DateTimeStyles.None, out dt)) {
            partToReturn = (dt - zdate).TotalDays.ToString(_engCulture);
          }
          break;
      }

      // This nested public call finds adjust above 0, so the already shifted path is used as is.
      Replace(partToReturn, fields);

      return partToReturn;
    }

    /// <summary>
    /// Finds element number field (0-based) inside the span Start..End, using currentChar as the
    /// separator. The first loop moves Start past the field-th separator and throws when there are
    /// fewer. The second loop ends the span at the next same-level separator or at a parent-level
    /// one, so a span never crosses into the next parent element. Within "a", 253, "b", 253, "c",
    /// field 1 gives 2..2.
    /// </summary>
    private Index getSubIndex(Index index, int field, byte currentChar, char[] data) {
      // An already empty span stays empty instead of throwing, so deeper indexes into an empty
      // element read as empty.
      if (index.End < index.Start) return index;
      var newIndex = new Index(index.Start, index.End);

      int fieldsFound = 0;
      for (int i = index.Start; i <= index.End && fieldsFound < field; i++) {
        if (data[i] == ascii[currentChar]) {
          fieldsFound++;
          newIndex.Start = i + 1;
        }
      }

      if (fieldsFound < field) {
        throw new Exception(string.Format("The length of the collection ({0}) is smaller than expected ({1})", fieldsFound + 1, field + 1));
      }
      // End navigation//

      for (int i = newIndex.Start; i <= index.End; i++) {
        if (data[i] == ascii[currentChar]) {
          newIndex.End = i - 1;
          break;
        }
        // Only levels below the top have a parent separator to stop at.
        if (currentChar < startChar && data[i] == ascii[currentChar + 1]) {
          newIndex.End = i - 1;
          break;
        }
      }

      return newIndex;
    }

    /// <summary>
    /// Returns a shifted copy and leaves the input and adjust untouched. Zero and negative entries
    /// stay as they are.
    /// </summary>
    private int[] adjustFieldsNew(int[] fields) {
      var newFields = new int[fields.Length];
      for (int i = 0; i < fields.Length; i++) {
        if (fields[i] > 0) {
          newFields[i] = fields[i] - 1;
        }
        else {
          newFields[i] = fields[i];
        }
      }

      return newFields;
    }

    /// <summary>
    /// Changes the caller's array in place, and only for the outermost call: {2, 3} becomes {1, 2},
    /// while 0 and -1 stay as they are.
    /// </summary>
    private void adjustFields(int[] fields) {
      adjust++;
      if (adjust == 1) {
        for (int i = 0; i < fields.Length; i++) {
          if (fields[i] > 0) {
            fields[i]--;
          }
        }
      }
    }

    /// <summary>
    /// At the outermost depth it adds 1 back to each entry, then lowers the depth by one.
    /// </summary>
    private void reverseAdjustFields(int[] fields) {
      if (adjust == 1) {
        for (int i = 0; i < fields.Length; i++) {
          fields[i]++;
        }
      }

      if (adjust > 0)
        adjust--;
    }

    #region "Bracketed"
    /// <summary>
    /// These indexes are 1-based. The element snapshots its text when it is created.
    /// </summary>
    public DynamicArrayElement Field(int FieldIndex) {
      return new DynamicArrayElement(this, new int[] { FieldIndex });
    }
    public DynamicArrayElement Value(int FieldIndex, int ValueIndex) {
      return new DynamicArrayElement(this, new int[] { FieldIndex, ValueIndex });
    }
    public DynamicArrayElement SubValue(int FieldIndex, int ValueIndex, int SubValueIndex) {
      return new DynamicArrayElement(this, new int[] { FieldIndex, ValueIndex, SubValueIndex });
    }
    public DynamicArrayElement TextValue(int FieldIndex, int ValueIndex, int SubValueIndex, int TextValueIndex) {
      return new DynamicArrayElement(this, new int[] { FieldIndex, ValueIndex, SubValueIndex, TextValueIndex });
    }
    public DynamicArrayElement SubTextValue(int FieldIndex, int ValueIndex, int SubValueIndex, int TextValueIndex, int SubTextValueIndex) {
      return new DynamicArrayElement(this, new int[] { FieldIndex, ValueIndex, SubValueIndex, TextValueIndex, SubTextValueIndex });
    }
    #endregion

  }

  #endregion

  #region "Dynamic Array Element Class"
  /// <summary>
  /// A view of one path in an array. The text is cached at construction and after this object's own
  /// writes; changes made to the array by other means do not refresh it.
  /// </summary>
  public class DynamicArrayElement {

    private string strValue;
    private readonly DynamicArray ar;
    private int[] fields;
    /// <summary>
    /// Copies the path so the caller's array is not touched. A negative index at any level is
    /// replaced by the parent's element count plus one, so Value(2, -1) on a field holding three
    /// elements becomes {2, 4}.
    /// </summary>
    public DynamicArrayElement(DynamicArray arr, params int[] f) {
      ar = arr;
      fields = new int[f.Length];
      f.CopyTo(fields, 0);
      for (int i = 0; i < fields.Length; i++) {
        if (fields[i] < 0) {
          int[] parentFields = new int[i];
          for (int j = 0; j < i; j++) {
            parentFields[j] = fields[j];
          }
          fields[i] = ar.Count(parentFields) + 1;
        }
      }
      // Clones are passed because the public methods shift the array they receive in place.
      strValue = arr.ExtractString((int[])fields.Clone());
    }

    public string StringValue {
      get {
        return strValue;
      }
      set {
        ar.Replace(value, (int[])fields.Clone());
        strValue = value;
      }
    }

    public int count {
      get {
        return ar.Count((int[])fields.Clone());
      }
    }

    #region "Public Functions"
    public long Length() {
      return strValue.Length;
    }

    /// <summary>
    /// Always returns true, and the cached text is not cleared.
    /// </summary>
    public bool Del() {
      ar.Delete((int[])fields.Clone());
      return true;
    }

    public bool Insert(string valueToIns) {
      ar.Insert(valueToIns, (int[])fields.Clone());
      // The inserted text now sits at this path, so it becomes the cached value.
      strValue = valueToIns;
      return true;
    }

    public bool Replace(string valueToReplace) {
      StringValue = valueToReplace;
      return true;
    }
    #endregion

    public override string ToString() {
      return strValue;
    }

    #region "Operator Conversions"
    public static implicit operator string(DynamicArrayElement el) {
      return el.ToString();
    }
    #endregion

    /// <summary>
    /// Searches the element's children, extracted as top-level fields, for an exact match and
    /// returns true with the 1-based Position if one is found. Otherwise Position is where LookFor
    /// would go in the given order. A leading A or D picks ascending or descending, and a trailing
    /// R compares length before text. An empty element returns false with Position 1.
    /// </summary>
    public bool Locate(string LookFor, out int Position, string SortOrder = "AL") {

      Position = 1;
      if (strValue == "")
        return false;

      DynamicArray ArrTemp = ar.Extract((int[])fields.Clone());

      if (ArrTemp.Count() > 0) {
        for (int i = 1; i <= ArrTemp.Count(); i++) {
          if (ArrTemp.Field(i).StringValue == LookFor) {
            Position = i;
            return true;
          }
        }

        // Takes the first two uppercase chars. Codes not found in the list fall back to AL, and a
        // lone A or D gets L appended.
        string _SortOrder = SortOrder.ToUpper().Trim();
        if (_SortOrder.Length > 2)
          _SortOrder = _SortOrder.Substring(0, 2);

        if (_SortOrder == "")
          _SortOrder = "AL";

        if (!(("D A DL DR AL AR").IndexOf(_SortOrder, System.StringComparison.Ordinal) > -1))
          _SortOrder = "AL";

        if (_SortOrder == "D" | _SortOrder == "A")
          _SortOrder = _SortOrder + "L";

        for (int i = 1; i <= ArrTemp.Count(); i++) {
          int result = 0;
          // With R second, a shorter string sorts first, so "9" comes before "10".
          if (_SortOrder.IndexOf('R') > 0) {
            result = ArrTemp.Field(i).StringValue.Length - LookFor.Length;
          }

          if (result == 0) {
            result = string.CompareOrdinal(ArrTemp.Field(i).StringValue, LookFor);
          }

          if (result != 0) {

            // The first element that belongs after LookFor gives the position.
            if (_SortOrder.IndexOf('A') == 0 && result > 0 || _SortOrder.IndexOf('D') == 0 && result < 0) {

              Position = i;
              return false;
            }
          }
        }
        // When no element belongs after LookFor in ascending order, the position is past the last
        // element.
        if ((_SortOrder.IndexOf('A') == 0)) {
          Position = ArrTemp.Count() + 1;
        }
        else {
          Position = 1;
        }

        return false;
      }
      return false;

    }
  }

  #endregion

  #region "Index Class"
  /// <summary>
  /// Mutable span with both ends inclusive; End = Start - 1 marks an empty span.
  /// </summary>
  public class Index {

    public int Start = -1;

    public int End = -1;

    public Index(int start, int end) {
      Start = start;
      End = end;
    }
  }

  #endregion
}
