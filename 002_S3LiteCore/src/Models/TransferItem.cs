/*
 * Status and direction values for one transfer item.
 */
namespace S3Lite.Core.Models;

public enum TransferStatus { Queued, InProgress, Completed, Failed, Cancelled }
public enum TransferType { Upload, Download }
