namespace S3Lite.Core.Update;
