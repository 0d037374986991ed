/*
 * Builds correction receipts and sale payment receipts on a Shtrih fiscal register through the
 * DrvFRLib driver, and checks product marking codes. Most steps set properties on the shared
 * Driver object, call one driver method and then read Driver.ResultCode, so a result code always
 * belongs to the most recent driver call and the order of setting and calling matters. Both
 * correction methods run the same sequence: begin, calculation sign, correction type, base
 * document number and date tags, description tag, payment sums, tax sums, tax system and build.
 * They differ only in where the inputs come from. Payment picks a routine by the configured FFD
 * version, and MarkingCodeProcessing hex-encodes each marking code, checks it through
 * ValidateMarkingCode and then accepts it. Failures reach the caller through a false return value
 * and a text in receipt.JobResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DrvFRLib;
using PMSDefinitions;
using Serilog;

namespace FiscalPrinter.Devices
{
    public partial class Shtrih : IFiscalPrinter
    {
        /// <summary>
        /// Builds a correction receipt from Galtedor data. Every correction detail except the total
        /// is packed as key:value pieces into receipt.Items[0].ListCheckNum, and the description,
        /// payment kind and tax also come from that first item. An empty Items list therefore
        /// throws and ends in the catch block with false. Returns true only when
        /// FNBuildCorrectionReceipt2 finishes with ResultCode 0.
        /// </summary>
        public bool CorrectionCheckGaltedor(ref Receipt receipt)
        {
            Log.Information("Начало формирование Чека Коррецкии для источника данных: GaltedorSybase.");
            try
            {
                // The code left over from an earlier driver operation is only logged; it does not
                // stop the correction.
                if (Driver.ResultCode != 0)
                {
                    Log.Warning("Начать формирование чека коррекции. Ошибка: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }
                int Access;
                // Na must parse as an integer, and the error text calls it the administrator
                // password. It becomes the driver password before the correction is begun. A null
                // or non-numeric Na makes TryParse return false, so the method returns before
                // anything is sent to the register.
                if (Int32.TryParse(receipt.Na, out Access))
                    Driver.Password = Access;
                else
                {
                    receipt.JobResult = "Некорректный пароль администратора!";
                    Log.Error("Некорректный пароль администратора!");
                    return false;
                }
                // The result of the begin call is not read here; the check below picks it up only
                // if no cashier tag is sent in between.
                Driver.FNBeginCorrectionReceipt();
                string BillNumber;
                // The null-conditional Length test is false for both null and empty text, so tag
                // 1021 (the cashier name, per the log text) is sent only when there is a name. A
                // failed send only warns and reports through StatusInfo.
                if (receipt.CashierFio?.Length > 0)
                {
                    Driver.TagNumber = 1021;
                    Driver.TagType = (int)FFDTagType.String;
                    Driver.TagValueStr = receipt.CashierFio;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }
                // Same pattern for tag 1203, which the log text ties to the cashier's INN.
                if (receipt.CashierINN?.Length > 0)
                {
                    Driver.TagNumber = 1203;
                    Driver.TagType = (int)FFDTagType.String;
                    Driver.TagValueStr = receipt.CashierINN;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }
                // ResultCode here belongs to the last driver call made: the INN tag if it was
                // sent, else the name tag, else FNBeginCorrectionReceipt. So a failed last tag
                // also ends the method here, with the begin-error text, even though it was only
                // warned about above.
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Ошибка при попытке начать формирование чека коррекции: " + resdec;
                    Log.Error("Ошибка при попытке начать формирование чека коррекции: [{ResultCode}]  {ResultCodeDescription}", rescode, resdec);
                    return false;
                }
                // BillNumber is reused to hold each parsed piece in turn: the receipt type after
                // "t:", the correction type after "ct:", the base number after "cbn:" and the base
                // date after "cbd:".
                string CorrectionString = receipt.Items[0].ListCheckNum;
                // The lookbehind returns the run of word characters after "t:", and \w+ stops at
                // the first character that is not a letter, digit or underscore. For example,
                // "t:sellCorrection;" yields "sellCorrection". The "|$" branch always matches at
                // the end, so a missing key gives an empty Value instead of a failed match.
                // IgnoreCase applies only to the key, because the switch below compares the value
                // exactly.
                System.Text.RegularExpressions.Regex r1 = new System.Text.RegularExpressions.Regex(@"(?<=t:)\w+|$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                BillNumber = r1.Match(CorrectionString).Value;
                if (BillNumber.Length == 0)
                {
                    receipt.JobResult = "Не удалось определить тип чека коррекции.";
                    Log.Error("Не удалось определить тип чека коррекции. Полученно: " + CorrectionString);
                    return false;
                }
                // 0 marks an unknown type and -1 marks the two return types. Only 1 for a sell
                // correction and 3 for a buy correction ever reach Driver.CalculationSign.
                int calculationSign = 0;
                switch (BillNumber)
                {
                    case "sellCorrection":
                        calculationSign = 1;
                        break;
                    case "buyCorrection":
                        calculationSign = 3;
                        break;
                    case "sellReturnCorrection":
                        calculationSign = -1;
                        break;
                    case "buyReturnCorrection":
                        calculationSign = -1;
                        break;
                    default:
                        Log.Error("Получен неопределенный тип коррекции в " + CorrectionString);
                        break;
                }
                // Both marker values end the method with false. The -1 branch covers the return
                // corrections, which the message says are not implemented for this FFD.
                if (calculationSign == 0)
                {
                    Log.Error("Получен неопределенный тип чека коррекции в " + CorrectionString);
                    receipt.JobResult = "Получен неопределенный тип коррекции!";
                    return false;
                }
                else if (calculationSign == -1)
                {
                    Log.Error("Работа с указанным типом коррекции предусматривается в ФФД 1.1 и на данный момент не реализована!");
                    receipt.JobResult = "Работа с указанным типом коррекции предусматривается в ФФД 1.1 и на данный момент не реализована!";
                    return false;
                }
                Driver.CalculationSign = calculationSign;
                // The same regex pattern is used for the "ct:" key. Only "self" (0) and
                // "instruction" (1) pass; any other value, including a missing key, becomes -1 and
                // ends the method.
                System.Text.RegularExpressions.Regex r2 = new System.Text.RegularExpressions.Regex(@"(?<=ct:)\w+|$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                BillNumber = r2.Match(CorrectionString).Value;
                if (BillNumber.Length == 0)
                {
                    receipt.JobResult = "Не удалось определить тип коррекции.";
                    Log.Error("Не удалось определить тип коррекции в " + CorrectionString + ".");
                    return false;
                }
                int correctionType;
                switch (BillNumber)
                {
                    case "self":
                        correctionType = 0;
                        break;
                    case "instruction":
                        correctionType = 1;
                        break;
                    default:
                        correctionType = -1;
                        break;
                }
                if (correctionType == -1)
                {
                    receipt.JobResult = "Не удалось определить тип коррекции!";
                    Log.Error($"Не удалось определить тип коррекции для СorrectionType = {correctionType}");
                    return false;
                }
                Driver.CorrectionType = correctionType;
                // Unlike the other keys, no length check is made for "cbn:". Whatever the regex
                // yields is sent as tag 1179, which the error text calls the base document number,
                // and only the register's ResultCode can stop the method.
                System.Text.RegularExpressions.Regex r3 = new System.Text.RegularExpressions.Regex(@"(?<=cbn:)\w+|$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                BillNumber = r3.Match(CorrectionString).Value;
                Driver.TagNumber = 1179;
                Driver.TagType = (int)FFDTagType.String;
                Driver.TagValueStr = BillNumber;
                Driver.FNSendTag();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Не удалось установить тэг номера документа основания для коррекции: " + resdec;
                    Log.Error("Ошибка при попытке установить тэг номера документа основания для коррекции: [{ResultCode}]  {ResultCodeDescription}  Попытка присвоить значение = {Val}", rescode, resdec, BillNumber);
                    return false;
                }
                // The "cbd:" value is limited to digits and hyphens and then parsed with
                // DateTime.TryParse under the current culture. A missing key or an unparseable run
                // ends the method with false before any date tag is sent.
                System.Text.RegularExpressions.Regex r4 = new System.Text.RegularExpressions.Regex(@"(?<=cbd:)[0-9-]+|$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                BillNumber = r4.Match(CorrectionString).Value;
                if (!DateTime.TryParse(BillNumber, out DateTime tmpDate))
                {
                    receipt.JobResult = "Не удалось определить дату документа основания на коррекцию";
                    Log.Error("Не удалось определить дату документа основания на коррекцию в " + CorrectionString);
                    return false;
                }
                // Tag 1178 takes the base date. The type is set as the literal 6 rather than
                // through FFDTagType, and the value goes through TagValueDateTime instead of
                // TagValueStr.
                Driver.TagNumber = 1178;
                Driver.TagType = 6;
                Driver.TagValueDateTime = tmpDate;
                Driver.FNSendTag();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Не удалось установить тэг номера документаоснования для коррекции: " + resdec;
                    Log.Error("Ошибка при попытке установить тэг номера документаоснования для коррекции: [{ResultCode}]  {ResultCodeDescription}", rescode, resdec);
                    return false;
                }
                // The first item's Item text is the correction description sent as tag 1177. Empty
                // text ends the method with false, and a null Item throws into the catch block.
                var entityInfo = receipt.Items[0].Item;
                if (entityInfo.Length == 0)
                {
                    receipt.JobResult = "Отсутствует описание коррекции";
                    Log.Error("Отсутствует описание коррекции в " + CorrectionString);
                    return false;
                }
                Driver.TagNumber = 1177;
                Driver.TagType = (int)FFDTagType.String;
                Driver.TagValueStr = entityInfo;
                Driver.FNSendTag();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Не удалось установить тэг описания коррекции: " + resdec;
                    Log.Error("Ошибка при попытке установить тэг описания коррекции: [{ResultCode}]  {ResultCodeDescription}", rescode, resdec);
                    return false;
                }
                // Summ1 always gets the full total. Summ2–Summ6 are zeroed and then at most one of
                // them is filled with the same total, chosen by AccountType. For example,
                // AccountType 3 with a total of 500 gives Summ1 = 500 and Summ3 = 500, with the
                // rest 0. An unknown AccountType only warns, leaves Summ2–Summ6 at zero and lets
                // the build continue.
                Driver.Summ1 = receipt.TotalSum;
                Driver.Summ2 = 0;
                Driver.Summ3 = 0;
                Driver.Summ4 = 0;
                Driver.Summ5 = 0;
                Driver.Summ6 = 0;
                var paym = receipt.Items[0].AccountType;
                switch (paym)
                {
                    case 5:
                        Driver.Summ2 = receipt.TotalSum;
                        break;
                    case 3:
                        Driver.Summ3 = receipt.TotalSum;
                        break;
                    case 18:
                        Driver.Summ4 = receipt.TotalSum;
                        break;
                    case 4:
                        Driver.Summ5 = receipt.TotalSum;
                        break;
                    case 15:
                        Driver.Summ6 = receipt.TotalSum;
                        break;
                    default:
                        Log.Warning("Необрабатывемый тип оплаты {PaymentType} Эдель [atCash,atCreditCard,...]", paym);
                        break;
                }
                // Tax sums are zeroed first, and then at most one of them is filled from the first
                // item. Rate 20 goes into Summ7 like 18, and Summ9 and Summ10 are never filled.
                Driver.Summ7 = 0;
                Driver.Summ8 = 0;
                Driver.Summ9 = 0;
                Driver.Summ10 = 0;
                Driver.Summ11 = 0;
                Driver.Summ12 = 0;
                {
                    // NDSPrintPos picks the slot and NDSPrint gives the amount. For example,
                    // NDSPrintPos 10 with NDSPrint 45.45 puts 45.45 in Summ8. An unknown rate sets
                    // JobResult and only warns, so the build goes on, and on success that text is
                    // overwritten by the final message.
                    var itaxtype = receipt.Items[0].NDSPrintPos;
                    var nds = receipt.Items[0].NDSPrint;
                    switch (itaxtype)
                    {
                        case 18:
                            Driver.Summ7 = nds;
                            break;
                        case 10:
                            Driver.Summ8 = nds;
                            break;
                        case 118:
                            Driver.Summ11 = nds;
                            break;
                        case 110:
                            Driver.Summ12 = nds;
                            break;
                        case 20:
                            Driver.Summ7 = nds;
                            break;
                        default:
                            receipt.JobResult = "Получена необрабатываемая ставка налога";
                            Log.Warning($"Получена необрабатываемая ставка налога: {itaxtype}");
                            break;
                    }
                }
                // If the first item's tax system is NotSet, ShtrihConfig.SnoDefault is used
                // instead. GetShtrihSno turns the number into the value that Driver.TaxType takes.
                var snotype = receipt.Items[0].TaxSystemNum;
                if (snotype == (int)TaxSystems.NotSet)
                {
                    snotype = ShtrihConfig.SnoDefault;
                }
                Driver.TaxType = this.GetShtrihSno(snotype);
                // The build call uses every property and tag set above. Its ResultCode is the only
                // one that decides success from here.
                Driver.FNBuildCorrectionReceipt2();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Ошибка при формировании чека коррекции: " + resdec;
                    Log.Warning("Ошибка при формировании чека коррекции: [{ResultCode}]  {ResultCodeDescription}", rescode, resdec);
                    return false;
                }
            }
            catch (Exception exc)
            {
                // Any exception in the sequence ends here with a generic JobResult and false.
                // Examples are an empty Items list, or a null ListCheckNum passed to Regex.Match.
                receipt.JobResult = "Не удалось сформировать чек коррекции!";
                Log.Error(exc, "Не удалось сформировать чек коррекции!");
                return false;
            }
            var result = true;
            // Reached only when no step above returned, so a JobResult written earlier as a
            // warning is replaced here.
            receipt.JobResult = "Чек коррекции сформирован и отправлен.";
            Log.Information("Завершили формирование Чека Коррекции.");
            return result;
        }

        /// <summary>
        /// Builds a correction receipt from web client data. It runs the same steps as the Galtedor
        /// method, but each input comes from its own receipt field rather than being parsed out of
        /// one string. No cashier name or INN tags are sent, and the base date arrives as a ready
        /// DateTime.
        /// </summary>
        public bool CorrectionCheckWeb(ref Receipt receipt)
        {
            Log.Information("Начало формирование Чека Коррекции для источника данных: JalrevexWebClient.");
            try
            {
                if (Driver.ResultCode != 0)
                {
                    Log.Warning("Начать формирование чека коррекции. Ошибка: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }
                int Access;
                // Na is parsed the same way as in the Galtedor path and set as the driver password
                // before the begin call; a non-numeric Na returns false before the register is
                // touched.
                if (Int32.TryParse(receipt.Na, out Access))
                    Driver.Password = Access;
                else
                {
                    receipt.JobResult = "Некорректный пароль администратора!";
                    Log.Error("Некорректный пароль администратора!");
                    return false;
                }
                // Unlike the Galtedor path, the begin result is checked right away, because no cashier
                // tags are sent in between.
                Driver.FNBeginCorrectionReceipt();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Ошибка при попытке начать формирование чека коррекции: " + resdec;
                    Log.Error("Ошибка при попытке начать формирование чека коррекции: [{ResultCode}]  {ResultCodeDescription}", rescode, resdec);
                    return false;
                }
                int calculationSign = 0;
                // The type codes come from the receipt fields as plain strings, so the match is
                // exact and case-sensitive. This differs from the Galtedor path, where they are parsed
                // with case-insensitive regexes.
                switch (receipt.CorrectionCheckType)
                {
                    // Only the two non-return types pass. The return types get the -1 marker and
                    // are rejected below with the same messages as the Galtedor path.
                    case "sellCorrection":
                        calculationSign = 1;
                        break;
                    case "buyCorrection":
                        calculationSign = 3;
                        break;
                    case "sellReturnCorrection":
                        calculationSign = -1;
                        break;
                    case "buyReturnCorrection":
                        calculationSign = -1;
                        break;
                    default:
                        Log.Error("Получен неопределенный тип коррекции в " + receipt.CorrectionCheckType);
                        break;
                }
                if (calculationSign == 0)
                {
                    Log.Error("Получен неопределенный тип чека коррекции в " + receipt.CorrectionCheckType);
                    receipt.JobResult = "Получен неопределенный тип коррекции!";
                    return false;
                }
                else if (calculationSign == -1)
                {
                    Log.Error("Работа с указанным типом коррекции предусматривается в ФФД 1.1 и на данный момент не реализована!");
                    receipt.JobResult = "Работа с указанным типом коррекции предусматривается в ФФД 1.1 и на данный момент не реализована!";
                    return false;
                }
                Driver.CalculationSign = calculationSign;
                // CorrectionType must be exactly "self" or "instruction"; anything else, including
                // null, gives -1 and false.
                int correctionType;
                switch (receipt.CorrectionType)
                {
                    case "self":
                        correctionType = 0;
                        break;
                    case "instruction":
                        correctionType = 1;
                        break;
                    default:
                        correctionType = -1;
                        break;
                }
                if (correctionType == -1)
                {
                    receipt.JobResult = "Не удалось определить тип коррекции!";
                    Log.Error("Не удалось определить тип коррекции для СorrectionType = " + receipt.CorrectionType);
                    return false;
                }
                Driver.CorrectionType = correctionType;
                // CorrectionBaseNumber is sent as tag 1179 without a length check, so the
                // register's ResultCode is the only guard.
                Driver.TagNumber = 1179;
                Driver.TagType = (int)FFDTagType.String;
                Driver.TagValueStr = receipt.CorrectionBaseNumber;
                Driver.FNSendTag();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Не удалось установить тэг номера документаоснования для коррекции: " + resdec;
                    Log.Error("Ошибка при попытке установить тэг номера документаоснования для коррекции: [{ResultCode}]  {ResultCodeDescription}", rescode, resdec);
                    return false;
                }
                // dtCorrectionBaseDate is passed straight to TagValueDateTime, so unlike the
                // Galtedor path there is no date-parsing step that can fail.
                Driver.TagNumber = 1178;
                Driver.TagType = 6;
                Driver.TagValueDateTime = receipt.dtCorrectionBaseDate;
                Driver.FNSendTag();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Не удалось установить тэг номера документаоснования для коррекции: " + resdec;
                    Log.Error("Ошибка при попытке установить тэг номера документаоснования для коррекции: [{ResultCode}]  {ResultCodeDescription}", rescode, resdec);
                    return false;
                }
                // The first item's Item text is again the description for tag 1177; empty text
                // returns false, and no items or a null Item throws into the catch block.
                var tis = receipt.Items[0].Item;
                if (tis.Length == 0)
                {
                    receipt.JobResult = "Отсутствует описание коррекции";
                    Log.Error("Отсутствует описание коррекции");
                    return false;
                }
                Driver.TagNumber = 1177;
                Driver.TagType = (int)FFDTagType.String;
                Driver.TagValueStr = tis;
                Driver.FNSendTag();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Не удалось установить тэг описания коррекции: " + resdec;
                    Log.Error("Ошибка при попытке установить тэг описания коррекции: [{ResultCode}]  {ResultCodeDescription}", rescode, resdec);
                    return false;
                }
                // Only Payments[0] is read, and its type name chooses the slot, with a
                // case-sensitive comparison. For example, "electronically" with a total of 500
                // puts 500 in Summ1 and Summ3. An empty Payments list throws into the catch block,
                // and an unknown name only warns.
                Driver.Summ1 = receipt.TotalSum;
                Driver.Summ2 = 0;
                Driver.Summ3 = 0;
                Driver.Summ4 = 0;
                Driver.Summ5 = 0;
                Driver.Summ6 = 0;
                switch (receipt.Payments[0].type)
                {
                    case "cash":
                        Driver.Summ2 = receipt.TotalSum;
                        break;
                    case "electronically":
                        Driver.Summ3 = receipt.TotalSum;
                        break;
                    case "prepaid":
                        Driver.Summ4 = receipt.TotalSum;
                        break;
                    case "credit":
                        Driver.Summ5 = receipt.TotalSum;
                        break;
                    case "other":
                        Driver.Summ6 = receipt.TotalSum;
                        break;
                    default:
                        Log.Warning("Необрабатывемый тип оплаты {PaymentType} JalrevexWebClient", receipt.Payments[0].type);
                        break;
                }
                Driver.Summ7 = 0;
                Driver.Summ8 = 0;
                Driver.Summ9 = 0;
                Driver.Summ10 = 0;
                Driver.Summ11 = 0;
                Driver.Summ12 = 0;
                // Taxes of the first item gives the rate name and the amount. "vat20" goes into
                // Summ7 like "vat18", and an unknown name sets JobResult, warns and lets the build
                // continue.
                var taxType = receipt.Items[0].Taxes.type;
                var taxSum = receipt.Items[0].Taxes.sum;
                switch (taxType)
                {
                    case "vat18":
                        Driver.Summ7 = taxSum;
                        break;
                    case "vat10":
                        Driver.Summ8 = taxSum;
                        break;
                    case "vat118":
                        Driver.Summ11 = taxSum;
                        break;
                    case "vat110":
                        Driver.Summ12 = taxSum;
                        break;
                    case "vat20":
                        Driver.Summ7 = taxSum;
                        break;
                    default:
                        receipt.JobResult = "Получена необрабатываемая ставка налога";
                        Log.Warning("Получена необрабатываемая ставка налога: " + taxType);
                        break;
                }
                // The tax system fallback and conversion are the same as in the Galtedor path.
                var snotype = receipt.Items[0].TaxSystemNum;
                if (snotype == (int)TaxSystems.NotSet)
                {
                    snotype = ShtrihConfig.SnoDefault;
                }
                Driver.TaxType = this.GetShtrihSno(snotype);
                Driver.FNBuildCorrectionReceipt2();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    var rescode = Driver.ResultCode;
                    receipt.JobResult = "Ошибка при формировании чека коррекции: " + resdec;
                    Log.Warning("Ошибка при формировании чека коррекции: [{ResultCode}]  {ResultCodeDescription}", rescode, resdec);
                    return false;
                }
            }
            catch (Exception exc)
            {
                receipt.JobResult = "Не удалось сформировать чек коррекции!";
                Log.Error(exc, "Не удалось сформировать чек коррекции!");
                return false;
            }
            var result = true;
            receipt.JobResult = "Чек коррекции сформирован и отправлен.";
            Log.Information("Завершили формирование Чека Коррекции.");
            return result;
        }
        /// <summary>
        /// Chooses the payment routine by comparing ShtrihConfig.FFD exactly with "1.0", "1.05",
        /// "1.1" or "1.2". Any other value, such as "1.10", only logs a warning and returns false
        /// without calling the register.
        /// </summary>
        public override bool Payment(ref Receipt receipt)
        {
            bool result = false;
            switch (ShtrihConfig.FFD)
            {
                case "1.0":
                    result = this.PaymentFn10(ref receipt);
                    break;
                case "1.05":
                    result = this.PaymentFn105(ref receipt);
                    break;
                case "1.1":
                    result = this.PaymentFn110(ref receipt);
                    break;
                case "1.2":
                    result = this.PaymentFn1_2(ref receipt);
                    break;
                default:
                    Log.Warning("Необрабатываемая версия ФФД {Ffd}", ShtrihConfig.FFD);
                    break;
            }
            return result;
        }
        /// <summary>
        /// Prints a sale receipt for FFD 1.0. The order is: validate the receipt and total,
        /// optional logo and cliché, optional tax system table write, open the check, optional
        /// customer contact, one Sale per item, optional guest info, and close. The return value is
        /// whatever CloseCheck reports, or false on any earlier stop.
        /// </summary>
        public bool PaymentFn10(ref Receipt receipt)
        {
            bool result = false;

            // The {@receipt} placeholder makes Serilog log the receipt's structure, not just its
            // ToString text.
            Log.Information("Выполняется операция: Печать Платежа{NewLine} {@receipt}", Environment.NewLine, receipt);
            try
            {
                // If CheckReceipt returns false, the method stops before the logo is drawn or a
                // check is opened.
                if (!CheckReceipt(ref receipt))
                    return false;

                // With UseSno the first item's TotalSumBySno is used, otherwise receipt.TotalSum.
                // Zero or a negative total stops the method before anything is printed.
                double TotalSum = Convert.ToDouble(ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                if (TotalSum <= 0)
                {
                    receipt.JobResult = $"Получена общая нулевая либо отрицательная цена {TotalSum}!";
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", TotalSum);
                    return false;
                }

                if (ShtrihConfig.LogoHeight > 0)
                {
                    if (ShtrihConfig.LogoHeight > 200)
                        ShtrihConfig.LogoHeight = 200;
                    Driver.FirstLineNumber = 1;
                    Driver.LastLineNumber = ShtrihConfig.LogoHeight;
                    Driver.Draw();
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }
                if (ShtrihConfig.UseCustomCliche)
                {
                    PrintCustomCliche(ref receipt);
                }
                {
                    // The tax system comes from the first item, with the configured default when
                    // it is NotSet; it is used only when UseSno is on.
                    var snotype = receipt.Items[0].TaxSystemNum;
                    if (snotype == (int)TaxSystems.NotSet)
                        snotype = ShtrihConfig.SnoDefault;

                    // Writing the tax system needs the password parsed from Na, and the cashier
                    // password from Nu is restored afterwards. Both parses happen before the check
                    // is opened, so an early return here has no open check to cancel.
                    if (ShtrihConfig.UseSno)
                    {
                        int Access;
                        if (int.TryParse(receipt.Na, out Access))
                            Driver.Password = Access;
                        else
                        {
                            receipt.JobResult = "Некорректный пароль администратора!";
                            Log.Error("Некорректный пароль администратора!");
                            return false;
                        }

                        // Table 18, row 1, field 5 is the cell that the log text calls the tax
                        // system setting. GetFieldStruct is called before WriteTable. A failure of
                        // either one only warns, and the sale goes on.
                        Driver.TableNumber = 18;
                        Driver.RowNumber = 1;
                        Driver.FieldNumber = 5;
                        Log.Debug("Назначена СНО: {TaxSystemNum}", snotype);
                        Driver.ValueOfFieldInteger = this.GetShtrihSno(snotype);
                        if (Driver.GetFieldStruct() != 0)
                        {
                            Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                        if (Driver.WriteTable() != 0)
                        {
                            Log.Warning("Проблемы при назначении в системных таблицах СНО: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                        if (int.TryParse(receipt.Nu, out Access))
                            Driver.Password = Access;
                        else
                        {
                            receipt.JobResult = "Некорректный пароль кассира!";
                            Log.Error("Некорректный пароль кассира!");
                            return false;
                        }
                    }
                }
                // CheckType 0 opens the check that the log text calls a sale check. On failure,
                // JobResult gets the register's own description.
                Driver.CheckType = 0;
                if (Driver.OpenCheck() != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    string info = $"Проблемы при открытии чека продажи (Платеж): [{Driver.ResultCode}]  {resdec}";
                    Log.Warning("Проблемы при открытии чека продажи (Платеж): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, resdec);
                    StatusInfo(info);
                    receipt.JobResult = resdec;
                    return false;
                }
                // A null or empty ConsumerAddress skips sending the customer contact. With
                // IsEReceipt, the same admin-write-then-cashier-password switch as above sets the
                // electronic-only flag.
                if (receipt.ConsumerAddress?.Length > 0)
                {
                    Driver.CustomerEmail = receipt.ConsumerAddress;
                    Driver.FNSendCustomerEmail();
                    if (receipt.IsEReceipt)
                    {
                        // From this point the check is open, so each password failure cancels it
                        // before returning, unlike the tax system block above.
                        int Access;
                        if (int.TryParse(receipt.Na, out Access))
                            Driver.Password = Access;
                        else
                        {
                            receipt.JobResult = "Некорректный пароль администратора!";
                            Log.Error("Некорректный пароль администратора!");
                            Driver.CancelCheck();   // отменяем открытый чек
                            return false;
                        }
                        Driver.TableNumber = 17;
                        Driver.RowNumber = 1;
                        Driver.FieldNumber = 7;
                        Driver.ValueOfFieldInteger = 1;
                        if (Driver.GetFieldStruct() != 0)
                        {
                            Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                        if (Driver.WriteTable() != 0)
                        {
                            Log.Warning("Проблемы при назнаении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }

                        if (int.TryParse(receipt.Nu, out Access))
                            Driver.Password = Access;
                        else
                        {
                            receipt.JobResult = "Некорректный пароль кассира!";
                            Log.Error("Некорректный пароль кассира!");
                            Driver.CancelCheck();   // отменяем открытый чек
                            return false;
                        }
                    }
                    // ResultCode here belongs to whichever driver call ran last in this block: the
                    // contact send, or the table write when IsEReceipt is set. A failure only
                    // warns and the sale goes on.
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                // Each item becomes one Sale line, with the tax set through SetTax beforehand. An
                // item whose price is zero or negative is skipped with a message in JobResult. If
                // every item is skipped, the check still goes on to CloseCheck with no sale lines.
                foreach (ReceiptData Rd in receipt.Items)
                {
                    decimal singleprice = Rd.Price;
                    if (singleprice <= 0)
                    {
                        receipt.JobResult = "Получена нулевая либо отрицательная цена на услугу " + Rd.Item + "!";
                        Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", singleprice, Rd.Item);
                        continue;
                    }
                    Driver.StringForPrinting = Rd.Item;
                    Driver.Price = singleprice;
                    Driver.Quantity = Rd.Quantity;
                    SetTax(Rd.NDSPrint, false, false);
                    Driver.Sale();

                    // A failed Sale puts the register's description in JobResult, calls
                    // CheckReceipt again without using its result, and returns false.
                    if (Driver.ResultCode != 0)
                    {
                        string resdec = Driver.ResultCodeDescription;
                        string info = $"Проблемы при регистрации Продажи: [{Driver.ResultCode}]  {resdec}";
                        Log.Warning("Проблемы при регистрации Продажи: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, resdec);
                        StatusInfo(info);
                        receipt.JobResult = resdec;
                        CheckReceipt(ref receipt);
                        return false;
                    }
                }
                // Guest information is printed only when configured, and always before the check
                // is closed.
                if (ShtrihConfig.PrintGuestInfoOnCheck)
                {
                    PrintGuestInfoOnCheck(ref receipt);
                }
                // The success text is written only when CloseCheck returns true. On false,
                // JobResult keeps whatever was set before or during closing.
                result = CloseCheck(ref receipt);
                if (result)
                {
                    string info = "Платеж успешно выполнен!";
                    receipt.JobResult = info;
                    StatusInfo(info);
                    Log.Information("Платеж успешно выполнен!");
                }
            }
            catch (Exception exc)
            {
                // Driver?. keeps the handler from throwing again when Driver is null; the cancel
                // runs whether or not a check was actually opened.
                receipt.JobResult = "Ошибка при обработке чека Платежа! " + exc.Message;
                Driver?.CancelCheck();   // отменяем чек, если он был открыт
                Log.Error(exc, "Ошибка при обработке чека Платежа! {@receipt}", receipt);
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Turns a marking code into uppercase two-digit hex of its ASCII bytes, so "ABC" becomes
        /// "414243". A null code throws at the Length test.
        /// </summary>
        public static string BarcodeHexForWater(string markingCode)
        {
            // Codes under 33 characters are hex-encoded with no GS inserted.
            if (markingCode.Length < 33)
            {
                return string.Join("", ASCIIEncoding.ASCII.GetBytes(markingCode).Select(i => i.ToString("X2")));
            }
            // For codes of 33 characters or more, "1D" (the ASCII GS byte) is inserted at hex
            // offset 62, which is right after the first 31 characters. For example, a 40-character
            // code gives 80 hex digits, which become 82 with GS as byte 32.
            var bytes = ASCIIEncoding.ASCII.GetBytes(markingCode);
            string hex = string.Join("", bytes.Select(i => i.ToString("X2")));
            hex = hex.Insert(62, "1D");
            return hex;
        }
        /// <summary>
        /// Checks one hex marking code on the register and returns the tag 2106 checking status. It
        /// returns -99 when the register reports an error, is in mode 3, 4 or 8, fails the check,
        /// or throws. The text result comes back through description. With needClearBuffer the
        /// buffer of checked codes is cleared before the check and again in finally.
        /// </summary>
        public int ValidateMarkingCode(string fullHexMarkingCode, ref string description, bool needClearBuffer = true)
        {
            // -99 is the failure value that every early return and the exception path hand back,
            // unless the status was already assigned.
            int result = -99;
            try
            {
                // Register status is read first. A non-zero ResultCode puts the register's
                // description in the ref parameter and returns -99.
                Driver.GetECRStatus();
                if (Driver.ResultCode != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    description = resdec;
                    Log.Error("ФР не готов к работе! {ResultCodeDescription}", resdec);
                    StatusInfo("ФР не готов к работе! " + resdec);
                    return result;
                }
                // Modes 3, 4 and 8 each return -99 with a text: the open shift has passed 24
                // hours, the shift must be open, and the check must be closed. Every other mode
                // goes on to the check.
                switch (Driver.ECRMode)
                {
                    case 3:
                        description = "Открытая смена, но 24 часа закончились!";
                        return result;
                    case 4:
                        description = "Смена должна быть открыта!";
                        return result;
                    case 8:
                        description = "Чек должен быть закрыт!";
                        return result;
                }
                // The && short-circuits, so with needClearBuffer false FNMarkingClearBuffer is
                // never called. Its failure is logged from ErrorCode and ErrorDescription, not
                // from ResultCode.
                if (needClearBuffer && Driver.FNMarkingClearBuffer() != 0)
                {
                    Log.Warning("Ошибка при очистке буфера проверенных кодов: {D} {S}", Driver.ErrorCode, Driver.ErrorDescription);
                }
                // The full hex code goes into BarcodeHex, and FNCheckItemBarcode runs the check. A
                // non-zero return gives -99 with the register's text.
                Driver.BarcodeHex = fullHexMarkingCode;
                Driver.ItemStatus = 1;
                Driver.TLVDataHex = "";
                if (Driver.FNCheckItemBarcode() != 0)
                {
                    var resdec = Driver.ResultCodeDescription;
                    string info = $"Проверка КМ провалилась! " + resdec;
                    description = info;
                    Log.Error(info);
                    return result;
                }
                else
                {
                    Log.Debug("Проверка КМ - без ошибок!");
                    // These driver values are read only after a successful FNCheckItemBarcode call
                    // and only feed the debug log, except the server checking status.
                    int CheckItemLocalResult = Driver.CheckItemLocalResult;    // Статус локальной проверки
                    int CheckItemLocalError = Driver.CheckItemLocalError;    // Причина, по которой не была проведена локальная проверка
                    int MarkingType2 = Driver.MarkingType2;		// Распознанный тип КМ, (Тег 2100 ФФД)
                    int KMServerErrorCode = Driver.KMServerErrorCode;		// Код ответа ФН на команду онлайн-проверки
                    int KMServerCheckingStatus = Driver.KMServerCheckingStatus;		// Результат проверки КМ. (Тег 2106 ФФД)
                    // The tag 2106 status becomes the return value. MarkingCodeProcessing treats
                    // 15 as accepted.
                    result = KMServerCheckingStatus;
                    string logdescrip =
                        $"Статус локальной проверки: {CheckItemLocalResult}{Environment.NewLine}" +
                        $"Причина, по которой не была проведена локальная проверка: {CheckItemLocalError}{Environment.NewLine}" +
                        $"Распознанный тип КМ, (Тег 2100 ФФД): {MarkingType2}{Environment.NewLine}" +
                        $"Код ответа ФН на команду онлайн-проверки: {KMServerErrorCode}{Environment.NewLine}" +
                        $"Результат проверки КМ. (Тег 2106 ФФД): {KMServerCheckingStatus}{Environment.NewLine}" +
                        $"Код: " + fullHexMarkingCode;
                    // description takes the text from Tag2106Result. For status -1 it is replaced
                    // by a message about the register possibly having no access to the marking
                    // system operator.
                    description = Tag2106Result(KMServerCheckingStatus);
                    if (KMServerCheckingStatus == -1)
                    {
                        description = "Возможно Фискальный регистратор (ФР) не имеет доступ к ОИСМ (оператор информационной системы маркировки). Необходимо проверить настройки ФР.";
                    }
                    Log.Debug(logdescrip);
                    Log.Debug(description);
                }
            }
            catch (Exception exc)
            {
                // The exception is only logged. description keeps its earlier value, and the
                // method returns -99 unless the status was already assigned before the throw.
                Log.Error(exc, "Сбой при проверке кода маркировки: {X}", fullHexMarkingCode);
            }
            finally
            {
                // finally runs on every exit from the try block, including the early returns
                // above, so with needClearBuffer the buffer is cleared on those paths too.
                if (needClearBuffer && Driver.FNMarkingClearBuffer() != 0)
                {
                    Log.Warning("Ошибка при очистке буфера проверенных кодов: {D} {S}", Driver.ErrorCode, Driver.ErrorDescription);
                }
            }
            return result;
        }
        /// <summary>
        /// Checks and accepts the marking code of each item in order, storing each status in
        /// MarkingCodeCheckingStatus. It returns true if at least one item's status was 15. An
        /// empty list gives false, and any exception ends the loop with false even if earlier items
        /// passed.
        /// </summary>
        public override bool MarkingCodeProcessing(List<ReceiptData> items)
        {
            // Once any item sets this to true it stays true, even if later items fail.
            bool mspassed = false;
            try
            {
                foreach (ReceiptData r in items)
                {
                    // If no hex form was given, it is built from the raw code. Short codes get no
                    // GS.
                    if (String.IsNullOrEmpty(r.MarkingCodeHex))
                    {
                        // An item with no hex form gets one built from MarkingCode, and the result
                        // is written back to the item.
                        r.MarkingCodeHex = BarcodeHexForWater(r.MarkingCode);
                    }
                    Log.Debug("Получен Код Маркировки: {@X}", r.MarkingCodeHex);
                    string description = "";
                    // needClearBuffer is false, so the checked-code buffer is not cleared before
                    // or after any item in this loop.
                    r.MarkingCodeCheckingStatus = ValidateMarkingCode(r.MarkingCodeHex, ref description, false);
                    if (r.MarkingCodeCheckingStatus == 15)
                    {
                        Log.Debug("Код маркировки принимается. Результат проверки КМ. (Тег 2106 ФФД) = 15");
                        mspassed = true;
                    }
                    Log.Debug("Результат проверки Кода Маркировки:");
                    Log.Debug(Environment.NewLine + description);
                    // Acceptance is requested for every item whatever its checking status, and the
                    // result of the call is not read.
                    Driver.FNAcceptMarkingCode();      //Команда принятия предмета расчёта с КМ, прошедшего проверку
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc, "Сбой при анализе кодов маркировки!");
                return false;
            }
            // Reached only when no exception occurred, so true here means at least one code got
            // status 15.
            return mspassed;
        }
    }
}
