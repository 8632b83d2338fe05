using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Collections;
using System.Net;
using Newtonsoft.Json;
using System.IO;
using System.Configuration;
using System.Web.Services;
using System.Text;
using System.Data;
using GrapeCity.ActiveReports.PageReportModel;
using GrapeCity.ActiveReports;
using Newtonsoft.Json.Linq;

namespace jsViewdemo
{
    /// <summary>
    /// 模版升级
    /// </summary>
    public class PrintTemplatesUpgrade : IHttpHandler
    {
        /// <summary>
        /// 模版存放路径
        /// </summary>
        public string resourcesPath = System.Configuration.ConfigurationManager.AppSettings["resources"].ToString();
        /// <summary>
        /// 升级环境IP
        /// </summary>
        public string upgradeUrl = System.Configuration.ConfigurationManager.AppSettings["UpgradeUrl"].ToString();

        /// <summary>
        /// Entry point for the handler. The "action" parameter must be present, because a null
        /// value makes the ToString call throw before any branch runs.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Only UpgradeLog writes a response body. The two upgrade actions report their outcome
            // only through the upgrade log files.
            context.Response.ContentType = "text/plain";
            string acton = context.Request["action"].ToString();
            switch (acton)
            {
                case "UpgradeAll"://模板全部升级
                    UpgradeAll(context);
                    break;
                case "UpgradeLog"://查看升级记录
                    UpgradeLog(context);
                    break;
                case "UpgradeSingle"://单个文件升级
                    UpgradeSingle(context);
                    break;
                // An unknown action does nothing and returns an empty response.
                default:
                    break;
            }

        }

        #region =============================================单个文件升级======================
        /// <summary>
        /// 单个文件升级
        /// </summary>
        /// <param name="context"></param>
        private void UpgradeSingle(HttpContext context)
        {
            // cid is parsed outside the try block. A missing or non-numeric cid therefore throws
            // out of the handler instead of being logged, since the log location itself depends on
            // cid.
            int cid = int.Parse(context.Request["cid"]);
            try
            {
                string fileName = context.Request["fileName"];
                // fileName is concatenated straight onto resourcesPath with no separator added.
                // The configured path must end with a separator, or fileName must start with one,
                // for the result to point inside the folder.
                string fullPath = resourcesPath + fileName;
                // Rejects any name that resolves outside the template folder after normalisation,
                // for example "..\other.rdlx". The failure is reported through the catch below as
                // an "err" log entry.
                if (!IsInResourcesFolder(fullPath))
                {
                    throw new ArgumentException("fileName");
                }
                FileInfo fi = new FileInfo(fullPath);
                // UpgradeFile never throws for per-file problems. It returns a result whose
                // UpgardMsg is "S" on success or "F:" followed by the error message.
                UpgardReslt reslt = UpgradeFile(cid, fi);
                //修改上次日志
                List<UpgardReslt> upgradeLog = GetUpgradeLog(cid);
                // Only existing entries with the same file name receive the new message; their
                // UpgardTime keeps the earlier value. A file that was not in the previous log is
                // not added to it.
                foreach (UpgardReslt item in upgradeLog)
                {
                    if (reslt.fileName == item.fileName)
                        item.UpgardMsg = reslt.UpgardMsg;
                }
                // Writes the whole list back, so all other files' earlier results are kept.
                SaveUpgradeLog(cid, JsonConvert.SerializeObject(upgradeLog));
            }
            catch (Exception err)
            {
                // Catches parse, path-guard, log-read and log-write failures and writes them to
                // the company's "err" log.
                WriteLog.WriteUpgradeLogs(cid, "err", err.Message);
            }
        }
        #endregion

        /// <summary>
        /// 判断路径是否位于模版存放路径下
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool IsInResourcesFolder(string path)
        {
            // Normalises the base folder. An empty setting falls back to the current directory,
            // and trailing separators are trimmed before exactly one is appended. For example,
            // "C:\res\" becomes "C:\res\", so "C:\res2\a.rdlx" does not pass the prefix test,
            // though it would against a bare "C:\res".
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(resourcesPath) ? "." : resourcesPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The candidate path is also fully resolved, so ".." segments are removed before the
            // prefix test. The comparison ignores case, matching Windows path semantics.
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        #region =============================================查看升级记录======================
        /// <summary>
        /// 查看升级记录
        /// </summary>
        /// <param name="context"></param>
        private void UpgradeLog(HttpContext context)
        {
            // This method has no try block. A bad cid, or a company with no upgrade log file yet,
            // throws out of the handler.
            int cid = int.Parse(context.Request["cid"]);
            List<UpgardReslt> upgradeLog = GetUpgradeLog(cid);
            // Writes the stored results as a JSON array. If the log file holds the text "null",
            // this writes "null".
            context.Response.Write(JsonConvert.SerializeObject(upgradeLog));
        }
        #endregion

        #region =============================================文件批量升级======================
        /// <summary>
        /// 文件批量升级
        /// </summary>
        /// <param name="context"></param>
        private void UpgradeAll(HttpContext context)
        {
            // Parsed outside the try block for the same reason as in UpgradeSingle: the error log
            // needs cid.
            int cid = int.Parse(context.Request["cid"]);

            try
            {
                DirectoryInfo d = new DirectoryInfo(resourcesPath);
                // Any .rdlx file whose name contains the digits of cid anywhere matches the
                // pattern. For example, cid 12 matches both "Order_12_SC001.rdlx" and
                // "Order_112_SC001.rdlx".
                FileInfo[] Files = d.GetFiles("*" + cid + "*.rdlx");
                List<UpgardReslt> upgardReslts = new List<UpgardReslt>();
                foreach (FileInfo fi in Files)
                {
                    // Skips any name containing "new" in any letter case. This excludes the
                    // "…_NewCODE.rdlx" copies that UpgradeFile creates, so repeated runs do not
                    // upgrade copies of copies. It also skips any original template whose name
                    // happens to contain those letters.
                    if (fi.Name.ToLower().Contains("new"))//跳过后缀为new的文件
                    {
                        continue;
                    }
                    // UpgradeFile handles its own exceptions, so one bad template records an "F:"
                    // result and the loop moves on to the next file.
                    UpgardReslt reslt = UpgradeFile(cid, fi);
                    upgardReslts.Add(reslt);
                }
                // Saves only this run's results, replacing the whole previous log. An earlier
                // entry for a file that no longer matches the pattern is therefore dropped.
                SaveUpgradeLog(cid, JsonConvert.SerializeObject(upgardReslts));
            }
            catch (Exception err)
            {
                // Reached for failures outside per-file processing, such as a missing resources
                // folder or a failed log write. In that case no result list is saved.
                WriteLog.WriteUpgradeLogs(cid, "err", err.Message);
            }
        }
        /// <summary>
        /// 储存升级结果
        /// </summary>
        /// <param name="upgardResltStr"></param>
        private void SaveUpgradeLog(int cid, string upgardResltStr)
        {
            // Delegates to WriteLog with the "uplog" tag. GetUpgradeLog expects to find this
            // content in uplog.txt under the company's Upgrade folder.
            WriteLog.WriteUpgradeLogs(cid, "uplog", upgardResltStr);
        }
        /// <summary>
        /// 获取升级记录
        /// </summary>
        /// <param name="cid"></param>
        /// <returns></returns>
        private List<UpgardReslt> GetUpgradeLog(int cid)
        {
            string filepath = AppDomain.CurrentDomain.BaseDirectory;
            // Builds "<app base>\Logs\<cid>\Upgrade\". For example, cid 7 gives …\Logs\7\Upgrade\.
            filepath = Path.Combine(filepath, "Logs\\" + cid + "\\Upgrade\\");
            string fileName = filepath + "/uplog.txt";
            // Throws FileNotFoundException when no upgrade has been logged for this cid. Each
            // caller handles that differently: UpgradeSingle logs it, while UpgradeLog lets it
            // escape.
            string content = System.IO.File.ReadAllText(fileName,Encoding.UTF8);
            // Returns the previously stored list. The stored text must be a JSON array of
            // UpgardReslt objects.
            return JsonConvert.DeserializeObject<List<UpgardReslt>>(content);
        }
        #endregion


        /// <summary>
        /// 升级单个文件
        /// </summary>
        /// <param name="fi"></param>
        private UpgardReslt UpgradeFile(int cid, FileInfo fi)
        {
            // The timestamp uses DateTime.ToString() with the server's current culture, so its
            // format depends on the machine settings.
            UpgardReslt result = new UpgardReslt()
            {
                UpgardTime = DateTime.Now.ToString()
            };
            // The file name is set before the try block, so even a failed result can be matched by
            // name in UpgradeSingle.
            result.fileName = fi.Name;
                try
                {
                    string fullPath = fi.FullName;
                    // Splits the name on "_" and drops empty parts. For example,
                    // "Order_12_SC001.rdlx" gives ["Order","12","SC001.rdlx"], and reportMouldCode
                    // becomes "SC001".
                    string[] fileNames = fi.Name.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
                    string reportMouldCode = fileNames[fileNames.Length - 1].Replace(".rdlx", "");
                    // A name that already contains "_New" (case-sensitive) is upgraded in place
                    // under its own code. Any other name is first copied to a "New" variant.
                    if (!fi.Name.Contains("_New"))
                    {
                        StringBuilder sb = new StringBuilder();
                        // Rejoins the parts with "_" and prefixes the last one with "New", so
                        // "Order_12_SC001.rdlx" becomes "Order_12_NewSC001.rdlx". Because empty
                        // parts were dropped, doubled underscores collapse: "A__B.rdlx" becomes
                        // "A_NewB.rdlx".
                        for (int i = 0; i < fileNames.Length; i++)
                        {
                            if (i == fileNames.Length - 1)
                                sb.Append("New" + fileNames[i]);
                            else
                                sb.Append(fileNames[i] + "_");
                        }
                        // Joins with an explicit backslash, unlike UpgradeSingle's plain
                        // concatenation. The copy overwrites any earlier copy, and the original
                        // template is never modified.
                        fullPath = resourcesPath + "\\" + sb.ToString();
                        fi.CopyTo(fullPath, true);
                        // The service is queried with the prefixed code, for example "NewSC001",
                        // and GetFieldData passes the same code to the reportSet request.
                        reportMouldCode = "New" + fileNames[fileNames.Length - 1].Replace(".rdlx", "");
                    }

                    FileInfo finew = new FileInfo(fullPath);
                    PageReport mRPX = new PageReport(finew);
                    // This is the live collection of the loaded report, not a snapshot.
                    // GetNewDataSetsList must read the old names from it before DataSets.Clear
                    // runs below.
                    var reportOldDataSet = mRPX.Report.DataSets;
                    //获取新的数据集
                    List<Tabulation> newDataSetsList = GetNewDataSetsList(cid, reportMouldCode, reportOldDataSet);
                    //清空数据集
                    mRPX.Report.DataSources.Clear();
                    // Removes all old data sets. Only names that the service or the fixed rules
                    // matched will be recreated.
                    mRPX.Report.DataSets.Clear();
                    //清空后的模板先存入临时文件,数据集全部设置成功后才写回模板
                    FileInfo fiCleared = new FileInfo(Path.GetTempFileName());
                    mRPX.Save(fiCleared);
                    // The report is reloaded from the temporary copy, so the data sets added below
                    // go into the model read back from that saved state.
                    mRPX = new PageReport(fiCleared);
                    // The temporary file is only needed for that reload and is deleted right away.
                    fiCleared.Delete();
                    #region 设置数据集
                    foreach (var mould in newDataSetsList)
                    {
                        //命名数据源
                        DataSource dataSource = new DataSource();
                        // The source name comes from the data set id. For example, Id "saleMan"
                        // gives "DataSourcesaleMan", so two entries with the same Id would produce
                        // duplicate source names.
                        dataSource.Name = "DataSource" + mould.Id;
                        dataSource.ConnectionProperties.DataProvider = "DATASET";
                        mRPX.Report.DataSources.Add(dataSource);
                        //命名数据集
                        GrapeCity.ActiveReports.PageReportModel.DataSet dataSet = new GrapeCity.ActiveReports.PageReportModel.DataSet();
                        // Rebuilds the name in the same "<Name>_<Id>" form that GetNewDataSetsList
                        // searched for among the old names. This lets expressions that refer to
                        // the old data set name still resolve.
                        dataSet.Name = mould.Name + "_" + mould.Id;
                        // GetFieldData returns null on a service error or a non-"0" code. The
                        // foreach below then throws, and the whole file is recorded as failed.
                        List<NewFieldData> fieldDataList = GetFieldData(cid, reportMouldCode, mould.Id, mould.Name);
                        foreach (var item in fieldDataList)
                        {
                            // The field's display Name is the caption text and its DataField is
                            // the backend field name. Templates therefore refer to fields by
                            // caption.
                            dataSet.Fields.Add(new Field { Name = item.cnFieldCaption, DataField = item.fieldName });
                        }

                        // Links the data set to the data source created above for the same Id.
                        dataSet.Query.DataSourceName = dataSource.Name;
                        mRPX.Report.DataSets.Add(dataSet);
                    }
                    #endregion
                    // The copy is written only after every data set has been built. Any exception
                    // earlier leaves the copy as it was after the initial file copy.
                    mRPX.Save(finew);
                    // "S" marks success. Failures use "F:" followed by the message, as set in the
                    // catch below.
                    result.UpgardMsg = "S";
                }
                catch (Exception err)
                {
                    WriteLog.WriteUpgradeLogs(cid, "err", err.Message);
                    result.UpgardMsg = "F:" + err.Message;
                }
            return result;
        }

        /// <summary>
        /// 根据平台模块编号匹配数据集
        /// </summary>
        /// <param name="Mould">旧平台模块编号</param>
        /// <returns>(Id值,Name值)</returns>
        private List<Tabulation> GetNewDataSetsList(int cid, string Mould, GrapeCity.ActiveReports.PageReportModel.DataSetCollection reportOldDataSet)
        {
            // A token is fetched on every call. If token acquisition failed, this is an empty
            // string and the request below is still sent with it.
            string AccessToken = GetToken(cid);
            List<Tabulation> list = new List<Tabulation>();
            // Mould is appended to the query string without URL encoding.
            string url = upgradeUrl + "meta-server/pure/config/getModuleStructList?moduleCode=" + Mould;
            // GetExecuteResult returns "" on failure. Deserializing "" yields null, and the
            // indexer below then throws outside this method's try block, so the exception reaches
            // UpgradeFile's catch.
            string result = GetExecuteResult(cid, AccessToken, url);//模块升级

            Hashtable objResult = JsonConvert.DeserializeObject(result, typeof(Hashtable)) as Hashtable;
            string code = objResult["code"].ToString();
            // Values in the Hashtable are Json.NET token objects. ToString turns the "data" array
            // back into JSON text so it can be deserialized again as typed MouldData.
            string data = objResult["data"].ToString();
            List<MouldData> newDataList = JsonConvert.DeserializeObject(data, typeof(List<MouldData>)) as List<MouldData>;
            try
            {
                StringBuilder sbReportOldDataSetNames = new StringBuilder();
                //获取旧的报表名
                foreach (GrapeCity.ActiveReports.PageReportModel.IDataSet item in reportOldDataSet)
                {
                    // Builds a single string such as "|Head_1|Line_2" holding every old data set
                    // name, used for the substring tests below.
                    sbReportOldDataSetNames.Append("|" + item.Name);
                }
                //获取新旧匹配的数据
                for (int i = 0; i < newDataList.Count; i++)
                {
                    // This is a substring test, not an exact name match. For example, a new
                    // structure "Line_2" also matches an old name "Line_21", and the data set is
                    // then recreated under the new structure's name.
                    if (sbReportOldDataSetNames.ToString().Contains(newDataList[i].cnStructName + "_" + newDataList[i].strutId))
                    {
                        // Each matched structure becomes a data set with the service's id and
                        // caption. Its fields are then fetched by GetFieldData using this id.
                        Tabulation t = new Tabulation();
                        t.Id = newDataList[i].strutId;
                        t.Name = newDataList[i].cnStructName;
                        list.Add(t);
                    }
                }
                //如果没有该模块 则添加该模块通用的部分单独数据集,例如基础资料与销售订单
                if (!(Mould.Contains("BF001")))
                {
                    //出口公司抬头信息
                    if (sbReportOldDataSetNames.ToString().Contains("exportCompany"))
                        list.Add(new Tabulation { Id = "exportCompany", Name = "出口公司抬头信息" });
                    //业务员信息
                    if (sbReportOldDataSetNames.ToString().Contains("saleMan"))
                        list.Add(new Tabulation { Id = "saleMan", Name = "业务员信息" });
                    //单据客户信息
                    if (sbReportOldDataSetNames.ToString().Contains("customer"))
                        list.Add(new Tabulation { Id = "customer", Name = "单据客户信息" });
                    //单据联系人信息
                    if (sbReportOldDataSetNames.ToString().Contains("custContact"))
                        list.Add(new Tabulation { Id = "custContact", Name = "单据联系人信息" });
                    //末级拥有人
                    if (sbReportOldDataSetNames.ToString().Contains("ownerInformation"))
                        list.Add(new Tabulation { Id = "ownerInformation", Name = "拥有人信息" });
                    //最终客户
                    if (sbReportOldDataSetNames.ToString().Contains("finalCustomer"))
                        list.Add(new Tabulation { Id = "finalCustomer", Name = "最终客户" });
                    // Nested inside the BF001 exclusion, so custRecvInfo is added only when the
                    // code contains neither "BF001" nor "SC001". All these checks are ordinal and
                    // case-sensitive.
                    if (!(Mould.Contains("SC001")))
                    {
                        //收货人信息
                        if (sbReportOldDataSetNames.ToString().Contains("custRecvInfo"))
                            list.Add(new Tabulation { Id = "custRecvInfo", Name = "收货人信息" });
                    }
                }
                //当是销售合同时
                if (Mould.Contains("FA003"))
                {
                    // Applies only when the module code contains "FA003". The id is later
                    // redirected by GetFieldData to module "NewSC002", structure "1".
                    if (sbReportOldDataSetNames.ToString().Contains("orderDataList"))
                        list.AddRange(new Tabulation[] { new Tabulation { Id = "orderDataList", Name = "销售订单主档" } });
                }
                //销售合同,销售出运单,委托出运单,委托订舱单
                if (Mould.Contains("SC001") || Mould.Contains("SC002") || Mould.Contains("SC005") || Mould.Contains("SC012") || Mould.Contains("OF002") || Mould.Contains("OF003") || Mould.Contains("OF004"))
                {
                    //我方银行
                    if (sbReportOldDataSetNames.ToString().Contains("exportBank"))
                        list.AddRange(new Tabulation[] { new Tabulation { Id = "exportBank", Name = "银行信息" } });
                }
                //销售出运单
                if (Mould.Contains("SC010"))
                {
                    //出口公司抬头
                    if (sbReportOldDataSetNames.ToString().Contains("shipExportCompany"))
                        list.AddRange(new Tabulation[] { new Tabulation { Id = "shipExportCompany", Name = "出运单出口公司信息" } });
                }
                //委托订舱单
                if (Mould.Contains("OF004"))
                {
                    //需提供的单据
                    if (sbReportOldDataSetNames.ToString().Contains("provideBill"))
                        list.AddRange(new Tabulation[] { new Tabulation { Id = "provideBill", Name = "销售订单提供单据" } });
                    //已选货批次
                    if (sbReportOldDataSetNames.ToString().Contains("selectedBatch"))
                        list.AddRange(new Tabulation[] { new Tabulation { Id = "selectedBatch", Name = "销售订单已选货批次" } });
                    //采购订单
                    if (sbReportOldDataSetNames.ToString().Contains("purchase"))
                        list.AddRange(new Tabulation[] { new Tabulation { Id = "purchase", Name = "采购订单" } });
                }
            }
            catch (Exception err)
            {
                // Any exception while matching is logged and turned into null. UpgradeFile then
                // fails the file when it iterates the null list.
                WriteLog.WriteUpgradeLogs(cid, "err", err.Message);
                return null;
            }
            // Service-matched structures come first, followed by the fixed extras in the order
            // they were checked. This order becomes the order of data sets in the rebuilt report.
            return list;
        }

        /// <summary>
        /// 获取字段数据
        /// </summary>
        /// <param name="dataId"></param>
        /// <returns></returns>
        private List<NewFieldData> GetFieldData(int cid, string Mould, string dataId, string dataName)
        {
            // Stays null when the service answers with a code other than "0". That null reaches
            // UpgradeFile and fails the file.
            List<NewFieldData> fieldDataList = null;
            string url = "";
            // The token is requested before any branch runs, including the fixed-list branches
            // that return without calling the service.
            string AccessToken = GetToken(cid);
            try
            {
                // Redirects these ids to another module's structure "1" before the service call.
                // For example, dataId "customer" becomes moduleCode "NewBF001", structId "1",
                // whatever module was passed in.
                if (dataId == "customer" || dataId == "finalCustomer")
                {
                    Mould = "NewBF001";
                    dataId = "1";
                }
                if (dataId == "custContact")
                {
                    Mould = "NewBF003";
                    dataId = "1";
                }
                if (dataId == "orderDataList")
                {
                    Mould = "NewSC002";
                    dataId = "1";
                }
                //固定字段写入
                if (dataId == "exportCompany" || dataId == "shipExportCompany")
                {
                    // exportCompany and shipExportCompany share this one fixed field list and need
                    // no service call. Captions become field names in the report, so changing a
                    // caption changes how templates address the field.
                    fieldDataList = new List<NewFieldData>
                    {
                    new NewFieldData{ cnFieldCaption="出口公司编码", fieldName="exportCode" },
                    new NewFieldData{ cnFieldCaption="出口公司名称", fieldName="exportName" },
                    new NewFieldData{ cnFieldCaption="出口公司简称", fieldName="abbreviation" },
                    new NewFieldData{ cnFieldCaption="出口公司电话", fieldName="tel" },
                    new NewFieldData{ cnFieldCaption="出口公司传真", fieldName="fax" },
                    new NewFieldData{ cnFieldCaption="出口公司logog图片提取码", fieldName="logoId" },
                    new NewFieldData{ cnFieldCaption="统一社会信用代码", fieldName="creditCodeEx" },
                    new NewFieldData{ cnFieldCaption="出口公司详细地址", fieldName="detailAddr" },
                    new NewFieldData{ cnFieldCaption="报关章", fieldName="declareSeal" },
                    new NewFieldData{ cnFieldCaption="条形章", fieldName="shapeSeal" },
                    new NewFieldData{ cnFieldCaption="手签章", fieldName="handSeal" },
                    new NewFieldData{ cnFieldCaption="海关编码", fieldName="customsCode" },
                    new NewFieldData{ cnFieldCaption="出口公司英文名称", fieldName="exportEnName" },
                    new NewFieldData{ cnFieldCaption="英文地址", fieldName="detailEnAddr" },
                    new NewFieldData{ cnFieldCaption="网址", fieldName="web" },
                    new NewFieldData{ cnFieldCaption="货源地", fieldName="sourceGoods" },
                    new NewFieldData{ cnFieldCaption="工厂货源地", fieldName="factorySourceGoods" },
                    };

                    return fieldDataList;
                }
                //OSS文件上传URL固定字段写入
                if (dataId == "pictureFiles")
                {
                    // A fixed list used whenever dataId is "pictureFiles". Here the caption and
                    // the backend name are the same text.
                    fieldDataList = new List<NewFieldData> {
                        new NewFieldData{ cnFieldCaption="size", fieldName="size" },
                        new NewFieldData{ cnFieldCaption="dataName", fieldName="dataName" },
                        new NewFieldData{ cnFieldCaption="url", fieldName="url" },
                    };
                    return fieldDataList;
                }
                //业务员固定字段写入
                if (dataId == "saleMan")
                {
                    // A fixed list for the salesperson data set. It uses the same backend names as
                    // ownerInformation below but different captions.
                    fieldDataList = new List<NewFieldData> {
                        new NewFieldData{ cnFieldCaption="业务员企业内名称", fieldName="nickName" },
                        new NewFieldData{ cnFieldCaption="业务员姓名", fieldName="realName" },
                        new NewFieldData{ cnFieldCaption="业务员邮箱", fieldName="email" },
                        new NewFieldData{ cnFieldCaption="业务员英文名", fieldName="enName" },
                        new NewFieldData{ cnFieldCaption="座机号", fieldName="landLine" },
                        new NewFieldData{ cnFieldCaption="手机号", fieldName="mobile" },
                        new NewFieldData{ cnFieldCaption="业务员签章", fieldName="seal" }
                    };
                    return fieldDataList;
                }
                //末级拥有人有固定字段写入
                if (dataId == "ownerInformation")
                {
                    // Shares backend field names with the saleMan list, so the two data sets
                    // differ only in their captions and data set names.
                    fieldDataList = new List<NewFieldData> {
                        new NewFieldData{ cnFieldCaption="拥有人企业内名称", fieldName="nickName" },
                        new NewFieldData{ cnFieldCaption="拥有人姓名", fieldName="realName" },
                        new NewFieldData{ cnFieldCaption="拥有人邮箱", fieldName="email" },
                        new NewFieldData{ cnFieldCaption="拥有人英文名", fieldName="enName" },
                        new NewFieldData{ cnFieldCaption="座机号", fieldName="landLine" },
                        new NewFieldData{ cnFieldCaption="手机号", fieldName="mobile" },
                        new NewFieldData{ cnFieldCaption="拥有人签章", fieldName="seal" }
                    };
                    return fieldDataList;
                }

                //收货人固定字段写入
                if (dataId == "custRecvInfo")
                {
                    // A fixed list for custRecvInfo. GetNewDataSetsList adds that id only for
                    // module codes that contain neither "BF001" nor "SC001".
                    fieldDataList = new List<NewFieldData> {
                        new NewFieldData{ cnFieldCaption="收货人", fieldName="custReceiver" },
                        new NewFieldData{ cnFieldCaption="详细地址", fieldName="address" },
                        new NewFieldData{ cnFieldCaption="国家", fieldName="countryId" },
                        new NewFieldData{ cnFieldCaption="省", fieldName="provinceId" },
                        new NewFieldData{ cnFieldCaption="市", fieldName="cityId" },
                        new NewFieldData{ cnFieldCaption="区", fieldName="townId" },
                        new NewFieldData{ cnFieldCaption="联系人", fieldName="receivingcontact" },
                        new NewFieldData{ cnFieldCaption="电话", fieldName="tel" },
                        new NewFieldData{ cnFieldCaption="邮箱", fieldName="email" },
                        new NewFieldData{ cnFieldCaption="邮编", fieldName="zipCode" },
                        new NewFieldData{ cnFieldCaption="税号", fieldName="taxNumber" },
                    };
                    return fieldDataList;
                }

                //我方银行固定字段写入
                if (dataId == "exportBank")
                {
                    // A fixed list for exportBank. GetNewDataSetsList adds that id for the SC and
                    // OF module codes it checks.
                    fieldDataList = new List<NewFieldData> {
                        new NewFieldData{ cnFieldCaption="银行名称", fieldName="bankName" },
                        new NewFieldData{ cnFieldCaption="银行账号", fieldName="bankAccount" },
                        new NewFieldData{ cnFieldCaption="账户名称", fieldName="accountName" },
                        new NewFieldData{ cnFieldCaption="银行地址", fieldName="address" },
                        new NewFieldData{ cnFieldCaption="银行开户行", fieldName="bankOfDeposit" },
                        new NewFieldData{ cnFieldCaption="国际代码", fieldName="internCode" },
                        new NewFieldData{ cnFieldCaption="银行代号", fieldName="bankCode" },
                        new NewFieldData{ cnFieldCaption="银行电话", fieldName="bankTel" },
                        new NewFieldData{ cnFieldCaption="银行传真", fieldName="bankFax" },
                        new NewFieldData{ cnFieldCaption="币种", fieldName="cur" },
                        new NewFieldData{ cnFieldCaption="期创金额", fieldName="initAmount" },
                        new NewFieldData{ cnFieldCaption="备注", fieldName="comment" },
                        new NewFieldData{ cnFieldCaption="银行英文名", fieldName="enBankName" },
                        new NewFieldData{ cnFieldCaption="账户英文名", fieldName="enAccountName" },
                        new NewFieldData{ cnFieldCaption="银行开户行英文名", fieldName="enBankOfDeposit" },
                        new NewFieldData{ cnFieldCaption="英文地址", fieldName="enAddress" },
                        //银行邮编
                        new NewFieldData{ cnFieldCaption="银行邮编", fieldName="zipCode" }
                    };
                    return fieldDataList;
                }

                //销售订单提供单据固定字段写入
                if (dataId == "provideBill")
                {
                    // A fixed list for provideBill. GetNewDataSetsList adds that id only for OF004
                    // modules.
                    fieldDataList = new List<NewFieldData> {
                        new NewFieldData{ cnFieldCaption="需提供单据",fieldName="needprovideDoc" },
                        new NewFieldData{ cnFieldCaption="份数",fieldName="copies" },
                        new NewFieldData{ cnFieldCaption="备注",fieldName="remark" }
                    };
                    return fieldDataList;
                }

                //销售订单已选货批次固定字段写入
                if (dataId == "selectedBatch")
                {
                    // A fixed list for selectedBatch, also added only for OF004 modules. Several
                    // backend names here, such as saleQty_1, also appear in the purchase list
                    // below.
                    fieldDataList = new List<NewFieldData> {
                         new NewFieldData{ cnFieldCaption="订单编号", fieldName="orderCode" },
                        new NewFieldData{ cnFieldCaption="仓库编码", fieldName="fstOckNo" },
                        new NewFieldData{ cnFieldCaption="商品名称", fieldName="spuName" },
                        new NewFieldData{ cnFieldCaption="商品编码", fieldName="fPrdNo" },
                        new NewFieldData{ cnFieldCaption="商品英文名", fieldName="enSpuName" },
                        new NewFieldData{ cnFieldCaption="数量", fieldName="fQty" },
                        new NewFieldData{ cnFieldCaption="批次", fieldName="flotNo" },
                        new NewFieldData{ cnFieldCaption="供应商批次", fieldName="fSupplyLotNo" },
                        new NewFieldData{ cnFieldCaption="仓位编码", fieldName="fStockLocNo" },
                        new NewFieldData{ cnFieldCaption="是否出库", fieldName="shipStatus" },
                        new NewFieldData{ cnFieldCaption="出口公司编码", fieldName="forGNo" },
                        new NewFieldData{ cnFieldCaption="商品规格", fieldName="spuSpec" },
                        new NewFieldData{ cnFieldCaption="出运数量", fieldName="saleQty_1" },
                        new NewFieldData{ cnFieldCaption="出运单价", fieldName="salePrice_1" },
                        new NewFieldData{ cnFieldCaption="包装方式", fieldName="packageInfo" },
                        new NewFieldData{ cnFieldCaption="包装要求", fieldName="customInt1" },
                        new NewFieldData{ cnFieldCaption="单件净重", fieldName="unitNW" },
                        new NewFieldData{ cnFieldCaption="单件毛重", fieldName="unitGW" },
                        new NewFieldData{ cnFieldCaption="单吨体积 ", fieldName="unitVol" },
                        new NewFieldData{ cnFieldCaption="总体积", fieldName="volume" },
                        //附加字段
                        new NewFieldData{ cnFieldCaption="产品经理", fieldName="customInt2" },
                        new NewFieldData{ cnFieldCaption="跟单员", fieldName="customInt3" },
                        new NewFieldData{ cnFieldCaption="海关编码", fieldName="hsCode" },
                        new NewFieldData{ cnFieldCaption="是否商检", fieldName="customInt4" },
                        new NewFieldData{ cnFieldCaption="入库单号", fieldName="importCode" },
                        new NewFieldData{ cnFieldCaption="是否换包装", fieldName="ifChangePackage" },
                        new NewFieldData{ cnFieldCaption="唛头制作", fieldName="marksProduction" },
                        new NewFieldData{ cnFieldCaption="唛头操作要求", fieldName="marksOperateRequire" }
                    };
                    return fieldDataList;
                }
                //采购订单固定字段写入
                if (dataId == "purchase")
                {
                    // A fixed list for purchase, whose captions carry a suffix naming the row
                    // group. The same backend name appears twice with different captions in
                    // places: customInt4 and inspection both have an inspection caption.
                    fieldDataList = new List<NewFieldData> {
                        new NewFieldData{ cnFieldCaption="商品英文名称--出运商品行", fieldName="enSpuName_1" },
                        new NewFieldData{ cnFieldCaption="包装要求--出运商品行", fieldName="customInt1" },
                        new NewFieldData{ cnFieldCaption="海关编码--出运商品行", fieldName="hsCode" },
                        new NewFieldData{ cnFieldCaption="是否商检--出运商品行", fieldName="customInt4" },
                        new NewFieldData{ cnFieldCaption="商品货号--出运商品行", fieldName="spuCode" },
                        new NewFieldData{ cnFieldCaption="商品名称--出运商品行", fieldName="spuName" },
                        new NewFieldData{ cnFieldCaption="商品规格--出运商品行", fieldName="spuSpec" },
                        new NewFieldData{ cnFieldCaption="订单编号--出运商品行", fieldName="orderCode" },
                        new NewFieldData{ cnFieldCaption="包装方式--出运商品行", fieldName="packageInfo" },
                        new NewFieldData{ cnFieldCaption="出运数量--出运商品行", fieldName="saleQty_1" },
                        new NewFieldData{ cnFieldCaption="出运单价--出运商品行", fieldName="salePrice_1" },
                        new NewFieldData{ cnFieldCaption="出运金额--出运商品行", fieldName="totAmt" },
                        new NewFieldData{ cnFieldCaption="采购订单号--采购订单主档", fieldName="purchaseContractNo" },
                        new NewFieldData{ cnFieldCaption="公司名称--采购订单主档", fieldName="exportCompany" },
                        new NewFieldData{ cnFieldCaption="采购币种--采购订单主档", fieldName="cur_1" },
                        new NewFieldData{ cnFieldCaption="供应商--采购订单主档", fieldName="custId" },
                        new NewFieldData{ cnFieldCaption="是否换包装--采购订单主档", fieldName="ifChangePackage" },
                        new NewFieldData{ cnFieldCaption="唛头操作要求--采购订单主档", fieldName="marksOperateRequire" },
                        new NewFieldData{ cnFieldCaption="唛头制作--采购订单主档", fieldName="marksProduction" },
                        new NewFieldData{ cnFieldCaption="确认到货日期--采购订单主档", fieldName="confirmArrivalDate" },
                        new NewFieldData{ cnFieldCaption="采购备注--采购订单主档", fieldName="sellDesc" },
                        new NewFieldData{ cnFieldCaption="备注--采购订单主档", fieldName="remarks" },
                        new NewFieldData{ cnFieldCaption="预计到货日期--采购订单行", fieldName="arrivalDate" },
                        new NewFieldData{ cnFieldCaption="包装方式--采购订单行", fieldName="packingMethodId" },
                        new NewFieldData{ cnFieldCaption="包装要求--采购订单行", fieldName="packageRequirement" },
                        new NewFieldData{ cnFieldCaption="报关名称--采购订单行", fieldName="customStr9" },
                        new NewFieldData{ cnFieldCaption="跟单员--采购订单行", fieldName="merchandiser" },
                        new NewFieldData{ cnFieldCaption="采购数量--采购订单行", fieldName="saleQty_2" },
                        new NewFieldData{ cnFieldCaption="采购单价--采购订单行", fieldName="salePrice_2" },
                        new NewFieldData{ cnFieldCaption="采购币种--采购订单行", fieldName="cur_2" },
                        new NewFieldData{ cnFieldCaption="单箱毛重--采购订单行", fieldName="unitGW" },
                        new NewFieldData{ cnFieldCaption="单箱净重--采购订单行", fieldName="unitNW" },
                        new NewFieldData{ cnFieldCaption="单吨体积--采购订单行", fieldName="unitVol" },
                        new NewFieldData{ cnFieldCaption="是否商检", fieldName="inspection" },
                        new NewFieldData{ cnFieldCaption="申报要素", fieldName="customStr3" },
                        new NewFieldData{ cnFieldCaption="报关英文名", fieldName="customStr11" }
                    };
                    return fieldDataList;
                }

                // Built after the redirections above, so it may use a different module than the
                // caller passed in. Neither value is URL-encoded.
                url = upgradeUrl + "meta-server/pure/config/reportSet?moduleCode=" + Mould + "&structId=" + dataId;
                string result = GetExecuteResult(cid, AccessToken, url);

                // An empty or unparseable response makes this or the next line throw. The catch
                // then logs the error and returns null.
                Hashtable objResult = JsonConvert.DeserializeObject(result, typeof(Hashtable)) as Hashtable;
                string code = objResult["code"].ToString();
                // The code is compared as text, so only the exact string "0" is treated as
                // success.
                if (code == "0")
                {
                    string data = objResult["data"].ToString();
                    //如果成功返回
                    fieldDataList = JsonConvert.DeserializeObject(data, typeof(List<NewFieldData>)) as List<NewFieldData>;
                }
            }
            catch (Exception err)
            {
                WriteLog.WriteUpgradeLogs(cid, "err", err.Message);
                return null;
            }
            // Returns the service list, or null when the code was not "0".
            return fieldDataList;
        }

        /// <summary>
        /// Exchanges the appId and appSecret settings for an access token. It returns an empty
        /// string after logging any failure, so callers continue with an empty accessToken header.
        /// </summary>
        private string GetToken(int cid)
        {
            string accessToken = string.Empty;
            try
            {
                string url = upgradeUrl + "auth-server/open/acquire_token";
                Hashtable postData = new Hashtable();
                postData.Add("appId", ConfigurationManager.AppSettings["UpgradeAppId"]);
                postData.Add("appSecret", ConfigurationManager.AppSettings["UpgradeAppSecret"]);
                // PostExecuteResult rethrows its exceptions, so network and HTTP errors land in
                // this method's catch block.
                var postDataReslt = PostExecuteResult(url, JsonConvert.SerializeObject(postData));
                TokenReslt tokenReslt = JsonConvert.DeserializeObject<TokenReslt>(postDataReslt);
                // Expects a response shaped like {"data":{"accessToken":…}}. A missing data object
                // throws NullReferenceException, which is caught and logged.
                accessToken = tokenReslt.data.accessToken;
            }
            catch (Exception err)
            {
                WriteLog.WriteUpgradeLogs(cid, "err", err.Message);
            }
            return accessToken;
        }

        /// <summary>
        /// GET请求与获取结果
        /// </summary>
        private string GetExecuteResult(int cid, string acctoken, string url)
        {
            HttpWebRequest request = null;
            HttpWebResponse HttpWResp = null;
            try
            {
                // Adds this validation method to the static ServicePointManager callback on every
                // call. The setting is process-wide and affects all HttpWebRequest HTTPS traffic
                // in the app domain, not just this request.
                ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // A content type is set even though a GET sends no body here.
                request.ContentType = "text/html;charset=UTF-8";
                // The service identifies the company and the caller through these two custom
                // headers.
                request.Headers.Add("companyId", cid.ToString());
                request.Headers.Add("accessToken", acctoken);

                HttpWResp = (HttpWebResponse)request.GetResponse();
                Stream myStream = HttpWResp.GetResponseStream();
                StreamReader sr = new StreamReader(myStream, Encoding.UTF8);
                string strRead;
                StringBuilder sbReturn = new StringBuilder();
                // Reads the body line by line and appends Environment.NewLine after each line. The
                // returned text always ends with a newline, which the JSON parser ignores.
                while ((strRead = sr.ReadLine()) != null)
                {
                    sbReturn.Append(strRead + Environment.NewLine);
                }
                sr.Close();
                myStream.Close();
                return sbReturn.ToString();
            }
            catch (Exception err)
            {
                WriteLog.WriteUpgradeLogs(cid, "err", err.Message);
                // Returns "" on failure after logging. The callers then fail when they deserialize
                // or index that empty result.
                return "";
            }
        }

        /// <summary>
        /// Posts a JSON body and returns the response text. Unlike GetExecuteResult, it neither
        /// logs nor swallows errors.
        /// </summary>
        private string PostExecuteResult(string url, string postdata)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            try
            {
                ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);
                // A new cookie container is created per call, so no cookies carry over between
                // token requests.
                CookieContainer cookieContainer = new CookieContainer();
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json;charset=UTF-8";
                byte[] b = System.Text.Encoding.UTF8.GetBytes(postdata);
                // ContentLength is the UTF-8 byte count, not the character count, so bodies with
                // non-ASCII text are sent whole.
                request.ContentLength = b.Length;
                // Redirects are not followed.
                request.AllowAutoRedirect = false;
                request.CookieContainer = cookieContainer;
                request.KeepAlive = true;
                System.IO.Stream sendStream = request.GetRequestStream();
                sendStream.Write(b, 0, b.Length);
                sendStream.Close();
                response = (HttpWebResponse)request.GetResponse();
                response.Cookies = request.CookieContainer.GetCookies(request.RequestUri);
                Stream myStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(myStream, Encoding.UTF8);
                string strRead;
                StringBuilder sbReturn = new StringBuilder();
                while ((strRead = sr.ReadLine()) != null)
                {
                    sbReturn.Append(strRead + Environment.NewLine);
                }
                sr.Close();
                myStream.Close();
                return sbReturn.ToString();

            }
            catch (Exception err)
            {
                // Rethrows to GetToken, whose catch logs the message and returns an empty token.
                throw err;
            }
        }
        /// <summary>
        /// 远程证书校验
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cert"></param>
        /// <param name="chain"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private bool RemoteCertificateValidate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            // Accepts a certificate only when no SSL policy error was reported, which gives the
            // same result as the framework's default check.
            return error == System.Net.Security.SslPolicyErrors.None;
        }


        /// <summary>
        /// 如果访问标记响应IsReusable属性设置为false，则不能被其他请求使用。
        /// </summary>
        public bool IsReusable
        {
            get
            {
                // Returning false makes ASP.NET create a new handler instance for each request, so
                // the fields read their configuration values again per instance.
                return false;
            }
        }



    }

    /// <summary>
    /// 单条模块数据
    /// </summary>
    public class MouldData
    {
        /// <summary>
        /// 模块编码
        /// </summary>
        public string moduleCode { get; set; }
        /// <summary>
        /// 模块名称
        /// </summary>
        public string cnStructName { get; set; }
        /// <summary>
        /// 新模块ID
        /// </summary>
        public string strutId { get; set; }
    }

    /// <summary>
    /// (Id值,Name值)
    /// </summary>
    public class Tabulation
    {
        /// <summary>
        /// 新平台数据集的GUID
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// 数据集中文名称
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// 单条新数据集
    /// </summary>
    public class NewFieldData
    {
        /// <summary>
        /// 数据集字段中文名称
        /// </summary>
        public string cnFieldCaption { get; set; }
        /// <summary>
        /// 数据集字段名称(字段名,对后台识别的名称)
        /// </summary>
        public string fieldName { get; set; }
        /// <summary>
        /// Set only when fields come from the reportSet service. The fixed lists in GetFieldData
        /// leave it null.
        /// </summary>
        public string controlTypeId { get; set; }
    }
}
