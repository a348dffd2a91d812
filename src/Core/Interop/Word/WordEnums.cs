namespace Quarelix.Core.Interop.Word
{
    // Word and Office enumerations with the type libraries' values. The wrapper is late-bound,
    // so they are declared here and passed to Word as numbers.

    public enum WdSaveOptions
    {
        wdPromptToSaveChanges = -2,
        wdSaveChanges = -1,
        wdDoNotSaveChanges = 0,
    }

    public enum WdOriginalFormat
    {
        wdWordDocument = 0,
        wdOriginalDocumentFormat = 1,
        wdPromptUser = 2,
    }

    public enum WdCompatibilityMode
    {
        wdWord2003 = 11,
        wdWord2007 = 12,
        wdWord2010 = 14,
        wdWord2013 = 15,
        wdCurrent = 65535,
    }

    public enum WdSaveFormat
    {
        wdFormatDocument = 0,
        wdFormatTemplate = 1,
        wdFormatText = 2,
        wdFormatTextLineBreaks = 3,
        wdFormatDOSText = 4,
        wdFormatDOSTextLineBreaks = 5,
        wdFormatRTF = 6,
        wdFormatUnicodeText = 7,
        wdFormatHTML = 8,
        wdFormatWebArchive = 9,
        wdFormatFilteredHTML = 10,
        wdFormatXML = 11,
        wdFormatXMLDocument = 12,
        wdFormatDocumentDefault = 16,
        wdFormatPDF = 17,
    }

    public enum WdLineEndingType
    {
        wdCRLF = 0,
        wdCROnly = 1,
        wdLFOnly = 2,
        wdLFCR = 3,
        wdLSPS = 4,
    }

    public enum WdNewDocumentType
    {
        wdNewBlankDocument = 0,
        wdNewWebPage = 1,
        wdNewEmailMessage = 2,
        wdNewFrameset = 3,
        wdNewXMLDocument = 4,
    }

    public enum WdOpenFormat
    {
        wdOpenFormatAuto = 0,
        wdOpenFormatDocument = 1,
        wdOpenFormatTemplate = 2,
        wdOpenFormatRTF = 3,
        wdOpenFormatText = 4,
        wdOpenFormatAllWord = 6,
        wdOpenFormatWebPages = 7,
    }

    public enum WdDocumentDirection
    {
        wdLeftToRight = 0,
        wdRightToLeft = 1,
    }

    public enum WdMailMergeDestination
    {
        wdSendToNewDocument = 0,
        wdSendToPrinter = 1,
        wdSendToEmail = 2,
        wdSendToFax = 3,
    }

    public enum WdMergeSubType
    {
        wdMergeSubTypeOther = 0,
        wdMergeSubTypeAccess = 1,
        wdMergeSubTypeOAL = 2,
        wdMergeSubTypeOLEDBWord = 3,
        wdMergeSubTypeWorks = 4,
        wdMergeSubTypeOLEDBText = 5,
        wdMergeSubTypeOutlook = 6,
        wdMergeSubTypeWord = 7,
        wdMergeSubTypeWord2000 = 8,
    }

    /// <summary>
    /// Office text encodings; each value is the Windows code page.
    /// </summary>
    public enum MsoEncoding
    {
        msoEncodingArabic = 1256,
        msoEncodingBaltic = 1257,
        msoEncodingCentralEuropean = 1250,
        msoEncodingCyrillic = 1251,
        msoEncodingGreek = 1253,
        msoEncodingHebrew = 1255,
        msoEncodingJapaneseShiftJIS = 932,
        msoEncodingKorean = 949,
        msoEncodingSimplifiedChineseGBK = 936,
        msoEncodingThai = 874,
        msoEncodingTraditionalChineseBig5 = 950,
        msoEncodingTurkish = 1254,
        msoEncodingVietnamese = 1258,
        msoEncodingWestern = 1252,
        msoEncodingUSASCII = 20127,
        msoEncodingISO88591Latin1 = 28591,
        msoEncodingISO88592CentralEurope = 28592,
        msoEncodingISO88595Cyrillic = 28595,
        msoEncodingKOI8R = 20866,
        msoEncodingUnicodeLittleEndian = 1200,
        msoEncodingUnicodeBigEndian = 1201,
        msoEncodingUTF7 = 65000,
        msoEncodingUTF8 = 65001,
    }
}
