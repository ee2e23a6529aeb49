/*
 * Carries a barcode or image event to handlers: one constructor fills the decoded barcode fields,
 * the other the image and its format, and the fields of the other kind stay at their defaults
 * (null strings and stream, zero type and format). The int status is cast to StatusValues without
 * a check, so any value other than 1 gives an enum value with no name rather than an error.
 */
using System;
using System.IO;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the data of a barcode or image event: a decoded barcode, or an image in image mode
  /// </summary>
  public class BarcodeDataArgs : EventArgs
  {
    public BarcodeDataArgs(int status, Scanner scanner, int barcodeType, string barcodeData, string rawData)
    {
      this.status = (StatusValues)status;
      this.scanner = scanner;
      this.barcodeType = barcodeType;
      this.barcodeData = barcodeData;
      this.rawData = rawData;
    }

    public BarcodeDataArgs(int status, Scanner scanner, MemoryStream image, short imageFormat)
    {
      this.status = (StatusValues)status;
      this.scanner = scanner;
      this.image = image;
      this.imageFormat = imageFormat;
    }

    public IScanner Scanner
    {
      get { return scanner; }
      // Internal setter, so only the library can replace the scanner that handlers see.
      internal set { scanner = value; }
    }

    public StatusValues Status
    {
      get { return status; }
    }

    public int BarcodeType
    {
      get { return barcodeType; }
    }

    public string BarcodeData
    {
      get { return barcodeData; }
    }

    public string RawData
    {
      get { return rawData; }
    }

    public MemoryStream Image
    {
      get { return image; }
    }

    public short ImageFormat
    {
      get { return imageFormat; }
    }

    #region private members

    private IScanner scanner;
    private StatusValues status;
    private int barcodeType;
    private string barcodeData;
    private string rawData;
    private MemoryStream image;
    private short imageFormat;

    #endregion
  }
}
