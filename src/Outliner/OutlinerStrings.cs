/*
 * Supplies every user-visible text of the object outliner in Japanese or English, picking the
 * language at the moment each string is read. A single language test feeds a two-way chooser, and
 * nearly every property and formatter routes through that chooser, so nothing is cached and a
 * language change shows up on the next read. The fixed labels cover panel, column, filter, menu,
 * dialog, status and undo wording. The formatting helpers build counted status lines, tooltips,
 * copy names and Boolean-relationship captions with culture-aware number formatting. No state is
 * stored apart from one constant, so members can be called in any order.
 */
using System;
using System.Globalization;

namespace ObjectManager.Outliner
{
  internal static class OutlinerStrings
  {
    /// <summary>
    /// Language id compared with Rhino's current interface language id; the Japanese text is chosen
    /// only when the two are equal.
    /// </summary>
    const int JapaneseLanguageId = 1041;

    /// <summary>
    /// Recomputed on every read rather than stored, so each string property below reflects the
    /// language active at the moment it is read. If reading the Rhino language id throws for any
    /// reason, the .NET current UI culture decides instead. A two-letter name of "ja" compared
    /// case-insensitively counts as Japanese, and any other culture yields English.
    /// </summary>
    public static bool IsJapanese
    {
      get
      {
        try { return Rhino.UI.Localization.CurrentLanguageId == JapaneseLanguageId; }
        catch { return string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ja", StringComparison.OrdinalIgnoreCase); }
      }
    }

    /// <summary>
    /// Both texts are already built as arguments before the test runs, so this only selects one; it
    /// never combines or falls back between them. Every fixed label and most format patterns pass
    /// through here, so a change to the language rule applies to all of them.
    /// </summary>
    static string Choose(string japanese, string english)
    {
      return IsJapanese ? japanese : english;
    }

    /// <summary>
    /// Each expression-bodied property calls the chooser again on every access. A caller that keeps
    /// the returned string keeps that language until it reads the property again.
    /// </summary>
    public static string PanelTitle => Choose("オブジェクトアウトライナー", "Object Outliner");
    public static string Name => Choose("名前", "Name");
    public static string Favorite => Choose("お気に入り", "Favorite");
    public static string Current => Choose("現在", "Current");
    public static string CurrentLayer => Choose("現在のレイヤ", "Current layer");
    public static string Visibility => Choose("表示", "Visibility");
    public static string On => Choose("オン", "On");
    public static string Lock => Choose("ロック", "Lock");
    public static string Color => Choose("色", "Color");
    public static string LayerColor => Choose("レイヤ色", "Layer color");
    public static string Material => Choose("マテリアル", "Material");
    public static string Linetype => Choose("線種", "Linetype");
    public static string PrintColor => Choose("印刷色", "Print color");
    public static string PrintWidth => Choose("印刷幅", "Print width");
    public static string SectionStyle => Choose("断面スタイル", "Section style");
    public static string NewDetailOn => Choose("新規詳細オン", "New detail on");
    public static string ModelOn => Choose("モデルオン", "Model on");
    public static string Count => Choose("個数", "Count");
    public static string Search => Choose("検索", "Search");
    public static string NewLayer => Choose("新規レイヤ", "New Layer");
    public static string NewSublayer => Choose("新規サブレイヤ", "New Sublayer");
    public static string DeleteSelectedItems => Choose("選択項目を削除", "Delete selected items");
    public static string ChooseColumns => Choose("列を選択", "Choose columns");
    public static string VisibleColumns => Choose("表示する列", "Visible columns");
    public static string DisplayContents => Choose("表示内容を切り替え", "Choose displayed contents");
    public static string DisplayContentsHeading => Choose("表示内容", "Displayed contents");
    public static string DisplayAll => Choose("すべて", "All");
    public static string DisplayStructure => Choose("構造（レイヤとグループ）", "Structure (layers and groups)");
    public static string DisplayLayersOnly => Choose("レイヤのみ", "Layers only");
    /// <summary>
    /// The menu label and its tooltip are separate properties; the tooltip is the longer
    /// explanation of the same option.
    /// </summary>
    public static string CompactHistory => Choose("ヒストリーを積み重ねて表示", "Stack History inputs");
    public static string CompactHistoryToolTip => Choose("同じ所属先にある再利用されていない参照元を生成結果の中に表示します", "Show unshared History inputs inside their result when they share a container");
    public static string ResetColumnLayout => Choose("列レイアウトをリセット", "Reset column layout");
    public static string FilterLayers => Choose("レイヤを絞り込み", "Filter layers");
    public static string LayerFilterHeading => Choose("レイヤフィルター", "Layer filter");
    public static string FilterObjects => Choose("オブジェクトを絞り込み", "Filter objects");
    public static string AllLayers => Choose("すべてのレイヤ", "All layers");
    public static string CurrentLayerTree => Choose("現在のレイヤツリー", "Current layer tree");
    public static string SelectedLayerTrees => Choose("選択レイヤのツリー", "Selected layer trees");
    public static string OnLayers => Choose("オンのレイヤ", "On layers");
    public static string OffLayers => Choose("オフのレイヤ", "Off layers");
    public static string LockedLayers => Choose("ロックレイヤ", "Locked layers");
    public static string UnlockedLayers => Choose("ロックされていないレイヤ", "Unlocked layers");
    public static string LayersWithObjects => Choose("オブジェクトのあるレイヤ", "Layers with objects");
    public static string EmptyLayers => Choose("オブジェクトのないレイヤ", "Empty layers");
    public static string ObjectType => Choose("オブジェクト種類", "Object type");
    public static string AllObjectTypes => Choose("すべてのオブジェクト種類", "All object types");
    public static string ShowOnly => Choose("表示対象", "Show only");
    public static string SelectedObjectsOnly => Choose("選択オブジェクトのみ", "Selected objects only");
    public static string UserNamedOnly => Choose("ユーザー命名のみ", "User-named objects only");
    public static string FavoritesOnly => Choose("お気に入りのみ", "Favorites only");
    public static string Point => Choose("点", "Point");
    public static string PointCloud => Choose("点群", "Point cloud");
    public static string Curve => Choose("曲線", "Curve");
    public static string Surface => Choose("サーフェス", "Surface");
    public static string Polysurface => Choose("ポリサーフェス", "Polysurface");
    public static string Extrusion => Choose("押し出し", "Extrusion");
    public static string Mesh => Choose("メッシュ", "Mesh");
    /// <summary>
    /// Not routed through the chooser, so both languages get the same fixed text.
    /// </summary>
    public static string SubD => "SubD";
    public static string BlockInstance => Choose("ブロックインスタンス", "Block instance");
    public static string Annotation => Choose("注釈", "Annotation");
    public static string Light => Choose("光源", "Light");
    public static string Hatch => Choose("ハッチング", "Hatch");
    public static string Other => Choose("その他", "Other");
    public static string SelectObjectsOnThisLayer => Choose("このレイヤのオブジェクトを選択", "Select Objects on This Layer");
    public static string SelectObjectsInLayerTree => Choose("このレイヤとサブレイヤのオブジェクトを選択", "Select Objects in Layer and Sublayers");
    public static string MoveSelectedObjectsToThisLayer => Choose("選択オブジェクトをこのレイヤへ移動", "Move Selected Objects to This Layer");
    public static string CopySelectedObjectsToThisLayer => Choose("選択オブジェクトをこのレイヤへコピー", "Copy Selected Objects to This Layer");
    public static string GroupSelectedObjects => Choose("選択オブジェクトをグループ化", "Group Selected Objects");
    public static string Ungroup => Choose("グループ解除", "Ungroup");
    public static string ExpandChildren => Choose("子要素を展開", "Expand Children");
    public static string CollapseChildren => Choose("子要素を折りたたむ", "Collapse Children");
    public static string ExpandAll => Choose("すべて展開", "Expand All");
    public static string CollapseAll => Choose("すべて折りたたむ", "Collapse All");
    public static string DuplicateLayer => Choose("レイヤを複製", "Duplicate Layer");
    public static string DuplicateLayerAndObjects => Choose("レイヤとオブジェクトを複製", "Duplicate Layer and Objects");
    /// <summary>
    /// The Japanese text starts with a digit, so it reads the same whether or not the surrounding
    /// UI font is proportional.
    /// </summary>
    public static string OneLayerOn => Choose("1レイヤのみオン", "One Layer On");
    public static string MatchProperties => Choose("プロパティをマッチング...", "Match Properties...");
    public static string Delete => Choose("削除", "Delete");
    public static string Rename => Choose("名前を変更", "Rename");
    public static string BatchRename => Choose("選択項目の名前を一括変更...", "Batch Rename Selected...");
    public static string Zoom => Choose("ズーム", "Zoom");
    public static string ZoomObjects => Choose("オブジェクトをズーム", "Zoom Objects");
    public static string ZoomMembers => Choose("メンバーをズーム", "Zoom Members");
    public static string ZoomOriginal => Choose("元のオブジェクトをズーム", "Zoom Original");
    public static string HideHistoryInputs => Choose("ヒストリー入力を非表示", "Hide History Inputs");
    public static string ShowHistoryInputs => Choose("ヒストリー入力を表示", "Show History Inputs");
    public static string Properties => Choose("プロパティ", "Properties");
    /// <summary>
    /// Fixed English text in both languages. The Japanese exit label below embeds this same English
    /// word, so renaming it here should be mirrored there to keep the pair consistent.
    /// </summary>
    public static string Isolate => "Isolate";
    public static string ExitIsolate => Choose("Isolateを終了", "Exit Isolate");
    /// <summary>
    /// Also language-independent, like the plain isolate label, and its Japanese exit label
    /// likewise embeds the English words.
    /// </summary>
    public static string IsolateLock => "Isolate Lock";
    public static string ExitIsolateLock => Choose("Isolate Lockを終了", "Exit Isolate Lock");
    public static string ColorDialog => Choose("色...", "Color...");
    public static string MaterialDialog => Choose("マテリアル...", "Material...");
    public static string LinetypeDialog => Choose("線種...", "Linetype...");
    public static string PrintColorDialog => Choose("印刷色...", "Print Color...");
    public static string PrintWidthDialog => Choose("印刷幅...", "Print Width...");
    public static string SectionStyleDialog => Choose("断面スタイル...", "Section Style...");
    public static string WaitingForDocument => Choose("ドキュメントを待機中", "Waiting for document");
    public static string OpeningDocument => Choose("ドキュメントを開いています...", "Opening document...");
    public static string LoadingObjects => Choose("オブジェクトを読み込んでいます...", "Loading objects...");
    public static string LoadingLayerObjects => Choose("レイヤのオブジェクトを読み込んでいます...", "Loading layer objects...");
    public static string LoadingHistoryObjects => Choose("Historyオブジェクトを読み込んでいます...", "Loading History objects...");
    public static string LoadingSelectedObjects => Choose("選択オブジェクトを読み込んでいます...", "Loading selected objects...");
    public static string RefreshingSelectedObjects => Choose("選択オブジェクトを更新しています...", "Refreshing selected objects...");
    public static string NoActiveDocument => Choose("アクティブなドキュメントがありません", "No active document");
    public static string LoadObjects => Choose("オブジェクトを読み込む", "Load objects");
    /// <summary>
    /// Paired with the load button label; it names a large document because the loading it offers
    /// covers every object rather than a subset.
    /// </summary>
    public static string LoadObjectsToolTip => Choose("この大規模ドキュメントの全オブジェクトを読み込みます", "Load all objects for this large document");
    public static string ShowSelection => Choose("選択項目を表示", "Show selection");
    public static string ShowSelectionToolTip => Choose("フィルターで隠れた選択項目を一時的に表示します", "Temporarily reveal selected filtered items");
    /// <summary>
    /// The hint text tells the user how to clear the empty result, either by selecting in the
    /// viewport or by switching off the selected-only filter.
    /// </summary>
    public static string NoSelectedObjectsHint => Choose("未選択です。3Dビューで選択するか、このフィルターを解除してください", "Nothing selected. Select in the viewport or turn off this filter");
    public static string NoMatchingItemsHint => Choose("一致する項目なし。検索・フィルターを変更してください", "No matching items. Adjust search or filters");
    public static string NoMatchingObjectsHint => Choose("一致するオブジェクトなし。検索・フィルターを変更してください", "No matching objects. Adjust search or filters");
    public static string RefreshError => Choose("オブジェクトアウトライナーでエラーが発生しました。コマンド履歴を確認してください", "Object Outliner error - see command history");
    public static string RefreshErrorLog => Choose("オブジェクトアウトライナーを更新できませんでした:", "Object Outliner could not refresh:");
    /// <summary>
    /// The enabled and disabled messages are full sentences meant to be printed as a pair; each
    /// states whether slow-operation logs will appear in command history.
    /// </summary>
    public static string DebugModeEnabled => Choose("Object Outlinerのデバッグモードをオンにしました。遅い処理の性能ログをコマンド履歴へ表示します。", "Object Outliner debug mode is on. Slow-operation performance logs will appear in command history.");
    public static string DebugModeDisabled => Choose("Object Outlinerのデバッグモードをオフにしました。性能ログは表示されません。", "Object Outliner debug mode is off. Performance logs will not appear in command history.");
    public static string PrintWidthPrompt => Choose("このレイヤの印刷幅を選択してください。", "Select the print width for this layer.");
    public static string SelectLayerToMatch => Choose("マッチング元のレイヤを選択", "Select layer to match");
    public static string RenameLayer => Choose("レイヤ名を変更", "Rename layer");
    public static string RenameObject => Choose("オブジェクト名を変更", "Rename object");
    public static string RenameGroup => Choose("グループ名を変更", "Rename group");
    public static string InvalidLayerName => Choose("そのレイヤ名はここでは使用できません。", "That layer name cannot be used here.");
    public static string InvalidGroupName => Choose("そのグループ名は使用できません。", "That group name cannot be used.");
    public static string BatchRenameTitle => Choose("名前を一括変更", "Batch Rename");
    public static string BatchRenameMode => Choose("変更方法", "Mode");
    public static string BatchRenameFormat => Choose("連番", "Format");
    public static string BatchRenameReplace => Choose("置換", "Replace Text");
    public static string BatchRenameAdd => Choose("追加", "Add Text");
    public static string BatchRenameBaseName => Choose("基本名", "Base name");
    public static string BatchRenameStartNumber => Choose("開始番号", "Start number");
    public static string BatchRenameDigits => Choose("桁数", "Digits");
    public static string BatchRenameSeparator => Choose("区切り", "Separator");
    public static string NoSeparator => Choose("なし", "None");
    public static string BatchRenamePlacement => Choose("位置", "Position");
    public static string BatchRenameBefore => Choose("名前の前", "Before name");
    public static string BatchRenameAfter => Choose("名前の後", "After name");
    public static string BatchRenameFind => Choose("検索文字", "Find");
    public static string BatchRenameReplacement => Choose("置換文字", "Replace with");
    public static string BatchRenameMatchCase => Choose("大文字と小文字を区別", "Match case");
    public static string BatchRenameText => Choose("追加文字", "Text");
    public static string BatchRenameOriginal => Choose("変更前", "Original");
    public static string BatchRenameResult => Choose("変更後", "New name");
    public static string BatchRenameApply => Choose("名前を変更", "Rename");
    public static string Cancel => Choose("キャンセル", "Cancel");
    /// <summary>
    /// Lists the conditions a proposed batch name can fail: empty names and duplicate layer or
    /// group names.
    /// </summary>
    public static string BatchRenameInvalid => Choose("変更後の名前を確認してください。空の名前や重複したレイヤ／グループ名は使用できません。", "Check the proposed names. Empty names and duplicate layer or group names are not allowed.");
    public static string ResetToDefaultSectionStyle => Choose("デフォルトの断面スタイルに戻す", "Reset to default section style");
    public static string CreateCustomSectionStyle => Choose("カスタム断面スタイルを作成", "Create custom section style");
    /// <summary>
    /// The Japanese words for parents and children here are the History-specific terms for source
    /// and target rather than the generic tree terms.
    /// </summary>
    public static string HistoryParents => Choose("参照元", "Parents");
    public static string HistoryChildren => Choose("参照先", "Children");
    public static string ObjectsExpandToLoad => Choose("オブジェクト（展開して読み込み）", "Objects (expand to load)");
    public static string MissingObject => Choose("見つからないオブジェクト", "Missing object");
    public static string Custom => Choose("カスタム", "Custom");
    public static string Default => Choose("デフォルト", "Default");
    public static string Continuous => Choose("実線", "Continuous");
    public static string NoPrint => Choose("印刷しない", "No Print");
    /// <summary>
    /// These undo-prefixed entries are separate properties from the similarly worded menu labels
    /// even where the text is identical, as with the ungroup pair. Either set can therefore be
    /// reworded without changing the other.
    /// </summary>
    public static string UndoNewLayer => Choose("新規レイヤ", "New layer");
    public static string UndoNewSublayer => Choose("新規サブレイヤ", "New sublayer");
    public static string UndoDeleteSelectedItems => Choose("選択項目を削除", "Delete selected items");
    public static string UndoGroupSelectedObjects => Choose("選択オブジェクトをグループ化", "Group selected objects");
    public static string UndoUngroup => Choose("グループ解除", "Ungroup");
    public static string UndoChangeLayerVisibility => Choose("レイヤの表示を変更", "Change layer visibility");
    public static string UndoChangeLayerLock => Choose("レイヤのロックを変更", "Change layer lock");
    public static string UndoChangeVisibility => Choose("表示状態を変更", "Change visibility");
    public static string UndoHideHistoryInputs => Choose("ヒストリー入力を非表示", "Hide History inputs");
    public static string UndoShowHistoryInputs => Choose("ヒストリー入力を表示", "Show History inputs");
    public static string UndoChangeLock => Choose("ロック状態を変更", "Change lock state");
    public static string UndoChangeLayerColor => Choose("レイヤ色を変更", "Change layer color");
    public static string UndoChangeLayerPrintColor => Choose("レイヤの印刷色を変更", "Change layer print color");
    public static string UndoChangeLayerLinetype => Choose("レイヤの線種を変更", "Change layer linetype");
    public static string UndoChangeLayerPrintWidth => Choose("レイヤの印刷幅を変更", "Change layer print width");
    public static string UndoChangeLayerSectionStyle => Choose("レイヤの断面スタイルを変更", "Change layer section style");
    public static string UndoChangeNewDetailVisibility => Choose("新規詳細の表示を変更", "Change new detail visibility");
    public static string UndoChangeModelVisibility => Choose("モデルの表示を変更", "Change model visibility");
    public static string UndoChangeObjectLayer => Choose("オブジェクトのレイヤを変更", "Change object layer");
    public static string UndoCopyObjectsToLayer => Choose("オブジェクトをレイヤへコピー", "Copy objects to layer");
    public static string UndoDuplicateLayers => Choose("レイヤを複製", "Duplicate layers");
    public static string UndoDuplicateLayersAndObjects => Choose("レイヤとオブジェクトを複製", "Duplicate layers and objects");
    public static string UndoMatchLayerProperties => Choose("レイヤプロパティをマッチング", "Match layer properties");
    public static string UndoDeleteLayers => Choose("レイヤを削除", "Delete layers");
    public static string UndoOneLayerOn => Choose("1レイヤのみオン", "One Layer On");
    public static string UndoMoveGroupToLayer => Choose("グループをレイヤへ移動", "Move group to layer");
    public static string UndoMoveOrReorderObjects => Choose("オブジェクトを移動または並べ替え", "Move or reorder objects");
    public static string UndoMoveOrReorderLayers => Choose("レイヤを移動または並べ替え", "Move or reorder layers");
    public static string UndoRenameLayer => Choose("レイヤ名を変更", "Rename layer");
    public static string UndoRenameObject => Choose("オブジェクト名を変更", "Rename object");
    public static string UndoRenameGroup => Choose("グループ名を変更", "Rename group");
    public static string UndoBatchRename => Choose("名前を一括変更", "Batch rename");
    public static string UndoReorderGroups => Choose("グループを並べ替え", "Reorder groups");
    public static string UndoChangeFavorite => Choose("お気に入りを変更", "Change favorite");
    /// <summary>
    /// The singular and plural favorite entries share the same Japanese text and differ only in
    /// English.
    /// </summary>
    public static string UndoChangeFavorites => Choose("お気に入りを変更", "Change favorites");
    public static string UndoChangeObjectVisibility => Choose("オブジェクトの表示を変更", "Change object visibility");
    public static string UndoChangeObjectLock => Choose("オブジェクトのロックを変更", "Change object lock");
    public static string UndoChangeGroupVisibility => Choose("グループの表示を変更", "Change group visibility");
    public static string UndoChangeGroupLock => Choose("グループのロックを変更", "Change group lock");
    public static string UndoMoveGroup => Choose("グループを移動", "Move group");
    public static string UndoRemoveGroupFromParent => Choose("親グループからグループを外す", "Remove group from parent");
    public static string UndoMoveObjectsToGroup => Choose("オブジェクトをグループへ移動", "Move objects to group");
    /// <summary>
    /// The menu label and the undo text differ in English: the undo text names the moved objects
    /// explicitly.
    /// </summary>
    public static string MoveToNewSublayer => Choose("新規サブレイヤへ移動", "Move to New Sublayer");
    public static string UndoMoveToNewSublayer => Choose("新規サブレイヤへオブジェクトを移動", "Move objects to new sublayer");
    public static string UndoRemoveObjectsFromGroup => Choose("オブジェクトをグループから外す", "Remove objects from group");
    public static string CurrentLayerChangeFailed => Choose("オブジェクトアウトライナーで現在のレイヤを変更できませんでした。", "Object Outliner could not set the requested current layer.");
    /// <summary>
    /// Any count of zero or less, negatives included, returns the plain filter label with no
    /// number. A positive count is inserted with current-culture formatting, so a count of 3 gives
    /// "Filter layers (3 active)" in English.
    /// </summary>
    public static string FormatFilterLayersToolTip(int count) { return count <= 0 ? FilterLayers : string.Format(CultureInfo.CurrentCulture, Choose("レイヤを絞り込み（{0}件有効）", "Filter layers ({0} active)"), count); }
    /// <summary>
    /// Mirrors the layer-filter tooltip rule: zero or negative gives the bare label, while 2 gives
    /// "Filter objects (2 active)".
    /// </summary>
    public static string FormatFilterObjectsToolTip(int count) { return count <= 0 ? FilterObjects : string.Format(CultureInfo.CurrentCulture, Choose("オブジェクトを絞り込み（{0}件有効）", "Filter objects ({0} active)"), count); }
    /// <summary>
    /// Only the structure and layers-only modes get their own label. Every other value, including
    /// any enum value not listed here, falls through to the all label, so Structure gives
    /// "Displayed contents: Structure (layers and groups)".
    /// </summary>
    public static string FormatDisplayModeToolTip(OutlinerDisplayMode mode) {
      string label = mode == OutlinerDisplayMode.Structure ? DisplayStructure : mode == OutlinerDisplayMode.LayersOnly ? DisplayLayersOnly : DisplayAll;
      return string.Format(CultureInfo.CurrentCulture, Choose("表示内容: {0}", "Displayed contents: {0}"), label);
    }
    /// <summary>
    /// N0 adds the current culture's digit grouping and drops decimals. With an English culture,
    /// 12345 and 3 become "12,345 objects  |  3 layers", and the bar has two spaces on each side.
    /// </summary>
    public static string FormatObjectLayerStatus(int objectCount, int layerCount) { return string.Format(CultureInfo.CurrentCulture, Choose("{0:N0} オブジェクト  |  {1:N0} レイヤ", "{0:N0} objects  |  {1:N0} layers"), objectCount, layerCount); }
    /// <summary>
    /// The four arguments are shown-then-total for objects, then shown-then-total for layers. For
    /// example, 10, 500, 2 and 40 give "10 / 500 objects  |  2 / 40 layers".
    /// </summary>
    public static string FormatFilteredStatus(int shownObjects, int totalObjects, int shownLayers, int totalLayers) { return string.Format(CultureInfo.CurrentCulture, Choose("{0:N0} / {1:N0} オブジェクト  |  {2:N0} / {3:N0} レイヤ", "{0:N0} / {1:N0} objects  |  {2:N0} / {3:N0} layers"), shownObjects, totalObjects, shownLayers, totalLayers); }
    /// <summary>
    /// The Japanese pattern puts the loaded and total placeholders before the match count, but the
    /// arguments keep the same order for both languages. The indices do the reordering, so matches
    /// 5, loaded 1000 and total 20000 give "5 matches in 1,000 loaded / 20,000 objects" in English.
    /// </summary>
    public static string FormatDeferredMatchStatus(int matches, int loadedObjects, int totalObjects) { return string.Format(CultureInfo.CurrentCulture, Choose("{1:N0} / {2:N0} 読み込み済みオブジェクト内の一致: {0:N0}", "{0:N0} matches in {1:N0} loaded / {2:N0} objects"), matches, loadedObjects, totalObjects); }
    /// <summary>
    /// Same loaded-over-total shape as the match status, followed by a fixed large-document marker
    /// after the spaced bar separator.
    /// </summary>
    public static string FormatDeferredStatus(int loadedObjects, int totalObjects) { return string.Format(CultureInfo.CurrentCulture, Choose("{0:N0} / {1:N0} オブジェクト読み込み済み  |  大規模ドキュメント", "{0:N0} / {1:N0} objects loaded  |  large document"), loadedObjects, totalObjects); }
    /// <summary>
    /// Begins with a spaced bar and no other text, so whatever it is appended to needs no separator
    /// of its own. A count of 4 adds "  |  4 selected hidden".
    /// </summary>
    public static string FormatHiddenSelectionStatus(int count) { return string.Format(CultureInfo.CurrentCulture, Choose("  |  選択中の非表示項目: {0:N0}", "  |  {0:N0} selected hidden"), count); }
    /// <summary>
    /// Unlike the other formatters, this one bypasses the chooser. The English name is formatted
    /// with the invariant culture and the Japanese name with the current culture. Neither uses N0,
    /// so 1234 gives "Group 1234" with no digit grouping.
    /// </summary>
    public static string FormatDefaultGroupName(int number) { return IsJapanese ? string.Format(CultureInfo.CurrentCulture, "グループ {0}", number) : string.Format(CultureInfo.InvariantCulture, "Group {0}", number); }
    /// <summary>
    /// The component count is grouped by N0, so 1500 gives "Components (1,500)" with an English
    /// culture.
    /// </summary>
    public static string FormatBlockComponents(int count) { return string.Format(CultureInfo.CurrentCulture, Choose("構成要素 ({0:N0})", "Components ({0:N0})"), count); }
    /// <summary>
    /// Builds a short caption of the form primary, operator, others from a derived-naming
    /// relationship.
    /// </summary>
    public static string FormatBooleanRelationship(DerivedNamingRelationship relationship)
    {
      // A null relationship yields an empty string rather than throwing.
      if (relationship == null) return string.Empty;
      // Difference maps to a minus sign and Intersection to an ampersand. Any other kind, union or
      // otherwise, maps to a plus sign.
      string symbol = relationship.Kind == DerivedNamingRelationshipKind.Difference ? "-" : relationship.Kind == DerivedNamingRelationshipKind.Intersection ? "&" : "+";
      // Names the single other input only when there is exactly one and its secondary name is not
      // blank. Otherwise the count is printed, with difference wording that counts cutters and
      // other kinds counting objects. So Box with a Difference kind, count 1 and secondary " Cyl "
      // gives "Box - Cyl", while a union with count 3 gives "Box + 3 objects". A count of 1 with a
      // blank secondary name still falls to the count form, giving "Box - 1 cutters".
      string others = relationship.AdditionalInputCount == 1 && !string.IsNullOrWhiteSpace(relationship.SecondaryName)
        ? relationship.SecondaryName.Trim()
        : string.Format(CultureInfo.CurrentCulture, relationship.Kind == DerivedNamingRelationshipKind.Difference ? Choose("差分{0:N0}個", "{0:N0} cutters") : Choose("{0:N0}オブジェクト", "{0:N0} objects"), relationship.AdditionalInputCount);
      // The primary name is inserted as given, with no trimming, unlike the trimmed secondary
      // name.
      return string.Format(CultureInfo.CurrentCulture, "{0} {1} {2}", relationship.PrimaryName, symbol, others);
    }
    /// <summary>
    /// Null is treated as empty and surrounding whitespace is trimmed before the suffix is added.
    /// The English suffix carries its own leading space and the Japanese one does not, so " Box "
    /// becomes "Box Copy" in English.
    /// </summary>
    public static string AppendCopySuffix(string sourceName) { return (sourceName ?? string.Empty).Trim() + Choose("のコピー", " Copy"); }
    /// <summary>
    /// The 000 format pads the number to at least three digits but never cuts it, so Box with 7
    /// gives "Box Copy.007" and with 1234 gives "Box Copy.1234". The suffix comes from the
    /// copy-suffix helper, so trimming and the language choice apply here as well.
    /// </summary>
    public static string FormatNumberedCopyName(string sourceName, int number) { return string.Format(CultureInfo.CurrentCulture, "{0}.{1:000}", AppendCopySuffix(sourceName), number); }
    /// <summary>
    /// A null or blank name, or "Continuous" in any letter case, returns the localized continuous
    /// label. Every other name is returned unchanged, so "CONTINUOUS" becomes the Japanese
    /// continuous text when Japanese is active, while "Dashed" passes through untouched.
    /// </summary>
    public static string LocalizeLinetypeName(string name) { return string.IsNullOrWhiteSpace(name) || string.Equals(name, "Continuous", StringComparison.OrdinalIgnoreCase) ? Continuous : name; }
  }
}
