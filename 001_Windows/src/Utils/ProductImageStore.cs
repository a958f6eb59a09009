using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using norveRio;

namespace BelvoVex.Utils
{
  /// <summary>
  /// 상품 이미지의 로컬 파일 저장소.<br/>
  /// 이미지는 상품 문서와 별개로 수백 KB~1MB이므로, MongoDB 문서에 넣어 상품 목록
  /// 전체(7초 폴링)에 실려 오가는 대신 파일로 둔다. 문서에는 revision(교체
  /// 버전)만 싣는다.
  /// </summary>
  public static class ProductImageStore
  {
    /// <summary>프로그램 배포 폴더 아래의 이미지 저장 폴더</summary>
    private const string _directoryName = "_images";

    /// <summary>파일명 접두사</summary>
    private const string _filePrefix = "product_";

    /// <summary>파일 확장자</summary>
    private const string _fileExtension = ".jpg";

    /// <summary>저장 이미지의 고정 픽셀 폭</summary>
    public const int imageWidth = 512;

    /// <summary>저장 이미지의 고정 픽셀 높이</summary>
    public const int imageHeight = 512;

    #region 이미지 저장소

    /// <summary>이미지 저장 폴더의 전체 경로를 반환한다.</summary>
    public static string getDirectory()
    {
      return Path.Combine(wCommon.baseDirectory, _directoryName);
    }

    /// <summary>이미지 파일의 전체 경로를 반환한다.</summary>
    public static string getPath(string _id, long revision)
    {
      // The revision is part of the file name, so a new image can be written beside the old one.
      // For example, _id "abc" with revision 3 gives "product_abc_3.jpg" under the _images folder.
      return Path.Combine(getDirectory(), $"{_filePrefix}{_id}_{revision}{_fileExtension}");
    }

    #endregion

    #region 입출력

    /// <summary>이미지 파일을 읽는다. 없거나 읽기에 실패하면 null을 반환한다. (IO 스레드에서 호출)</summary>
    public static byte[] read(string _id, long revision)
    {
      // A revision of 0 or less means the product has no image, so no path is built and no disk
      // access happens.
      if (string.IsNullOrEmpty(_id) || revision <= 0) return null;

      try
      {
        var path = getPath(_id, revision);
        if (!File.Exists(path)) return null;

        return File.ReadAllBytes(path);
      }
      catch (System.Exception ex)
      {
        wLogger.log(ex, $"[Product] Failed to read the product image. (_id={_id}, revision={revision})");
        return null;
      }
    }

    /// <summary>이미지 파일을 임시 파일 경유로 교체 저장한다. 성공 여부를 반환한다. (IO 스레드에서 호출)</summary>
    public static bool write(string _id, long revision, byte[] bytes)
    {
      if (string.IsNullOrEmpty(_id) || revision <= 0) return false;

      var path = getPath(_id, revision);
      var tempPath = path + ".tmp";

      try
      {
        Directory.CreateDirectory(getDirectory());
        File.WriteAllBytes(tempPath, bytes);
        // The bytes go to the temp file first and are then moved over the final name, so the final
        // name is only ever created from a completely written file.
        File.Move(tempPath, path, true);
        return true;
      }
      catch (System.Exception ex)
      {
        wLogger.log(ex, $"[Product] Failed to write the product image. (_id={_id}, revision={revision})");

        // 임시 파일이 남지 않도록 지운다
        try
        {
          // Cleanup is best effort. A failure here is ignored so that the method still returns
          // false for the original error.
          File.Delete(tempPath);
        }
        catch
        {
        }

        return false;
      }
    }

    /// <summary>지정한 revision 외의 해당 상품 이미지 파일을 전부 삭제한다.</summary>
    public static void deleteOthers(string _id, long keepRevision)
    {
      if (string.IsNullOrEmpty(_id)) return;

      try
      {
        var directory = getDirectory();
        if (!Directory.Exists(directory)) return;

        // keepRevision이 0(이미지 없음)이면 해당 상품의 파일을 모두 지운다.
        var keepName = keepRevision > 0 ? getPath(_id, keepRevision) : "";

        foreach (var file in Directory.GetFiles(directory, _filePrefix + _id + "_*" + _fileExtension))
        {
          // Windows paths are case-insensitive, so the kept file is matched with
          // OrdinalIgnoreCase.
          if (!string.Equals(file, keepName, System.StringComparison.OrdinalIgnoreCase))
          {
            try
            {
              File.Delete(file);
            }
            catch
            {
            }
          }
        }
      }
      catch (System.Exception ex)
      {
        wLogger.log(ex, $"[Product] Failed to clean up product images. (_id={_id})");
      }
    }

    /// <summary>해당 상품의 모든 이미지 파일을 삭제한다.</summary>
    public static void deleteAll(string _id)
    {
      deleteOthers(_id, 0);
    }

    /// <summary>파일 경로에서 상품 _id와 revision을 파싱한다. 규칙에 맞지 않으면 false.</summary>
    public static bool tryParseName(string path, out string _id, out long revision)
    {
      _id = "";
      revision = 0;

      var name = Path.GetFileNameWithoutExtension(path);
      if (!name.StartsWith(_filePrefix, System.StringComparison.Ordinal)) return false;

      var body = name.Substring(_filePrefix.Length);
      // The last underscore is used as the separator, so an _id may itself contain underscores.
      // For example, "product_ab_cd_7" parses as _id "ab_cd" and revision 7. The checks reject an
      // empty _id or an empty revision.
      var separator = body.LastIndexOf('_');
      if (separator <= 0 || separator == body.Length - 1) return false;

      if (!long.TryParse(body.Substring(separator + 1), out revision)) return false;
      _id = body.Substring(0, separator);
      return _id.Length > 0;
    }

    /// <summary>현존 상품과 매칭되지 않는 이미지 파일(고아)을 삭제한다.</summary>
    public static void sweep(Dictionary<string, long> aliveRevisions)
    {
      try
      {
        var directory = getDirectory();
        if (!Directory.Exists(directory)) return;

        var deleted = 0;
        foreach (var file in Directory.GetFiles(directory, _filePrefix + "*" + _fileExtension))
        {
          // Files whose names do not fit the naming rule are left untouched.
          if (!tryParseName(file, out var _id, out var revision)) continue;

          // A file survives only when its product is alive and the revision is the current one.
          // Older revisions and files for unknown products are deleted.
          if (aliveRevisions.TryGetValue(_id, out var aliveRevision) && aliveRevision == revision)
          {
            continue;
          }

          try
          {
            File.Delete(file);
            deleted++;
          }
          catch
          {
          }
        }

        if (deleted > 0)
        {
          wLogger.log($"[Product] Swept orphan product images. (count={deleted})");
        }
      }
      catch (System.Exception ex)
      {
        wLogger.log(ex, "[Product] Failed to sweep product images.");
      }
    }

    #endregion

    #region 표시

    /// <summary>디스크에서 읽어 디코드한 썸네일을 반환한다. 이미지 없음·손상 시 null.</summary>
    /// <param name="pixelWidth">디코드할 픽셀 폭. 0이면 원본 크기로 디코드한다.</param>
    public static BitmapImage loadThumbnail(string _id, long revision, int pixelWidth)
    {
      var bytes = read(_id, revision);
      if (bytes == null) return null;

      try
      {
        using (var stream = new MemoryStream(bytes, false))
        {
          BitmapImage image = new();
          image.BeginInit();
          // OnLoad decodes the whole stream inside EndInit, so the MemoryStream can be disposed
          // right after. Freeze lets the image be used on a thread other than the one that created
          // it.
          image.CacheOption = BitmapCacheOption.OnLoad;
          // Only the width is fixed, so WPF scales the height to keep the aspect ratio. A value of
          // 0 decodes the image at full size.
          image.DecodePixelWidth = pixelWidth;
          image.StreamSource = stream;
          image.EndInit();
          image.Freeze();
          return image;
        }
      }
      catch (System.Exception ex)
      {
        wLogger.log(ex, $"[Product] Failed to decode the product thumbnail. (_id={_id}, revision={revision})");
        return null;
      }
    }

    #endregion
  }
}
