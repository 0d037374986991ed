/*
 * Prints one payment receipt on a Shtrih fiscal register under fiscal data format 1.2 and writes
 * the outcome back into the Receipt passed by reference. The flow is strict: validate the receipt
 * and its total, re-check marking codes if needed, and print the logo, cliche and voucher. Then
 * open a sale check and send receipt-level tags. Each item is registered with FNOperation and
 * followed by its item-level tags, extra guest and QR blocks are printed, and the check is closed.
 * All steps share the Driver object, whose properties act as input registers for the next call,
 * and the ShtrihConfig settings. Failures after the check is opened cancel it, and the finally
 * block clears the marking buffer when marked items were present.
 */
using System;
using System.Linq;

using System.Windows.Forms;

using Serilog;

using PMSDefinitions;
using static System.Environment;

namespace FiscalPrinter.Devices
{
   public partial class Shtrih : IFiscalPrinter
   {
      #region Поля и реквизиты класса

      #endregion Поля и реквизиты класса

      #region Методы класса
      /// <summary>
      /// Returns true only when FNCloseCheckEx succeeds and no exception escapes; early failures
      /// return false directly, with JobResult holding the reason. The receipt is changed in place:
      /// JobResult, FiscalDocNumber, DocumentFiscalSign and DocumentDateTime on the receipt, and
      /// PaymentObjectId and MarkingCodeHex on items. Because every return sits inside the try, the
      /// finally block still runs on those early returns.
      /// </summary>
      public bool PaymentFn1_2(ref Receipt receipt)
      {
         // Stays true unless closing the check fails or an exception is caught; all other failure
         // paths return false themselves instead of clearing this flag.
         bool bPaymentFn1_2 = true;

         // Set once marked items are found, so the finally block knows it must clear the marking
         // buffer even if printing fails later.
         bool LastMarkingIsUsed = false;

         Log.Information("Выполняется операция: Печать Платежа{NewLine} по ФФД 1.2 {@receipt}", NewLine, receipt);
         Log.Information(string.Format("Тип платежа: {0}", receipt.TypeClosePayment));

         try
         {
            // CheckReceipt validates the receipt before anything is printed; on false nothing has
            // been opened, so there is nothing to cancel and LastMarkingIsUsed is still false.
            if (CheckReceipt(ref receipt) == false)
               return false;

            Log.Debug(receipt.JobResult);

            //  Проверяем сумму чека
            double price = Convert.ToDouble(receipt.TotalSum);

            // The amount checked is the receipt total unless UseSno is on and the first item
            // carries a positive TotalSumBySno. Example: TotalSum 1000 and TotalSumBySno 800 with
            // UseSno on gives 800; with UseSno off, 1000. The same rule chooses the payment sum
            // further down.
            if (ShtrihConfig.UseSno && receipt.Items[0].TotalSumBySno > 0)
            {
               price = Convert.ToDouble(receipt.Items[0].TotalSumBySno);
            }

            // A zero or negative total stops the job before the logo or the check; the value is
            // written into JobResult for the caller.
            if (price <= 0.0)
            {
               receipt.JobResult = $"Получена общая нулевая либо отрицательная цена {price}!";
               Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", price);
               return false;
            }

            //
            // Если среди товаров в Чеке встречаются товары с кодом маркировки, то выполняем проверку всех кодов связанных с этим Чеком!!!
            //
            if (receipt.Items != null)
            {
               // Only items with MarkingCodeType above zero take part in the marking-code re-check
               // below.
               var markingItems = receipt.Items.Where(rc => rc.MarkingCodeType > 0).ToList();

               if (markingItems.Count > 0)
               {
                  // Recorded even when no re-check is needed, because the buffer is cleared
                  // whenever marked items were in the receipt.
                  LastMarkingIsUsed = true;

                  // Если есть позиции которые не прошли проверку КМ - выполняем проверку всех кодов для этого чека
                  if (receipt.Items.Count(p => p.MarkingCodeCheckingStatus == -1) > 0)
                  {
                     // The count of status -1 runs over all items, but MarkingCodeProcessing
                     // receives only the marked items; one failed item causes every marked item to
                     // be checked again.
                     Log.Warning("Среди товаров с КМ в чеке есть товары не прошедшие проверку КМ - выполняем проверку по всем КМ из чека!");
                     MarkingCodeProcessing(markingItems);
                  }
               }
            }

            // #### Печатаем логотип отеля
            if(ShtrihConfig.LogoHeight > 0)
            {
               // The clamp writes back into ShtrihConfig, so a height above 200 stays reduced for
               // every later receipt in this process.
               if (ShtrihConfig.LogoHeight > 200)
               {
                  ShtrihConfig.LogoHeight = 200;
               }

               Driver.FirstLineNumber = 1;
               Driver.LastLineNumber = ShtrihConfig.LogoHeight;
               Driver.Draw();

               // A logo failure is only logged; the receipt continues without it.
               if (Driver.ResultCode != 0)
               {
                  Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}",
                              Driver.ResultCode, Driver.ResultCodeDescription);
               }
            }

            //#### Печатаем нединамические реквизиты Документа Гость Услуги
            if (ShtrihConfig.UseCustomCliche)
            {
               // The cliche and the voucher block are printed before OpenCheck, so they come out
               // ahead of the fiscal part of the check.
               PrintCustomCliche(ref receipt);
            }

            //#### Печатаем информацию о ваучере
            if (receipt.Voucher?.Number != null && receipt.Voucher.Number.Length > 0)
            {
               // Runs only when a voucher exists and its number is non-empty; a null Voucher is
               // covered by the null-conditional test.
               PrintVoucherInfo(ref receipt);
            }

            //########################################################################################################
            //٭٭٭  Печатаем сам чек оплаты Гостя  ٭٭٭
            //########################################################################################################
            int fntax = receipt.Items[0].TaxSystemNum;

            // The tax system comes from the first item only and applies to the whole check. It
            // falls back to SnoDefault when that item has no system set or its operation code is 1
            // or 2. Example: first item with TaxSystemNum set and OperationCode 0 keeps its own
            // value; OperationCode 2 uses the default.
            if (fntax == (int)TaxSystems.NotSet || receipt.Items[0].OperationCode == 1 || receipt.Items[0].OperationCode == 2)
            {
               fntax = ShtrihConfig.SnoDefault;
            }
            
            // CheckType must be set before OpenCheck, because OpenCheck reads it from the driver.
            Driver.CheckType = 0;     // чек продажи

            // If the check cannot be opened nothing is pending on the register, so there is no
            // CancelCheck here; the driver description goes to JobResult and to the status line.
            if (Driver.OpenCheck() != 0)
            {
               string info = Driver.ResultCodeDescription;
               string s = $"Проблемы при открытии чека продажи (Платеж): [{Driver.ResultCode}]  {info}";

               Log.Warning("Проблемы при открытии чека продажи (Платеж): [{ResultCode}]  {ResultCodeDescription}",
                           Driver.ResultCode, info);
               StatusInfo(s);
               receipt.JobResult = info;
               return false;
            }

            // Назначаем необязательные реквизиты чека платежа
            //   Назначаем ИНН Кассира
            if ((receipt.CashierINN?.Length ?? 0) > 0)
            {
               // Receipt-level optional tags follow one pattern: set TagNumber, TagType and the
               // value, then FNSendTag. They go out after OpenCheck and before any item, and a
               // failure is only logged and shown, never aborting the receipt.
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

            //   Назначаем ФИО Кассира
            if ((receipt.CashierFio?.Length ?? 0) > 0)
            {
               // Same pattern for the cashier name; skipped when CashierFio is null or empty.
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

            // Назначаем необязательные реквизиты чека платежа
            //    Назначаем данные плательщика (для агента) 1256 состоящий из
            //       тега 1227 (ФИО плательщика) и
            //       тега 1228 (ИНН плательщика)
            if ((receipt.PayerName?.Length ?? 0) > 0 || (receipt.PayerINN?.Length ?? 0) > 0)
            {
               // Tag 1256 is a composite tag. FNBeginSTLVTag leaves an id in TagID, and each nested
               // 1227/1228 tag must carry that id in TagID before FNAddTag. The container is sent
               // only after all its children are added.
               Driver.TagNumber = 1256;
               // The id must be read right after FNBeginSTLVTag, because each FNAddTag below
               // reuses TagID for the nested tag.
               Driver.FNBeginSTLVTag(); int tagId = Driver.TagID;

               if ((receipt.PayerName?.Length ?? 0) > 0)
               {
                  Driver.TagID = tagId;
                  Driver.TagNumber = 1227;
                  Driver.TagType = (int)FFDTagType.String;
                  Driver.TagValueStr = receipt.PayerName;

                  // A child that fails is only logged; the container 1256 is still sent with
                  // whatever children were accepted.
                  if (Driver.FNAddTag() != 0)
                  {
                     string info = Driver.ResultCodeDescription;

                     Log.Warning("");
                     Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", info);
                     StatusInfo(info);
                  }
                  else
                  {
                     Log.Debug("ФИО, паспортные данные Плательщика (тег 1227 из состава тега 1256) успешно присвоены.");
                  }
               }

               if ((receipt.PayerINN?.Length ?? 0) > 0)
               {
                  Driver.TagID = tagId;
                  Driver.TagNumber = 1228;
                  Driver.TagType = (int)FFDTagType.String;
                  Driver.TagValueStr = receipt.PayerINN;

                  if (Driver.FNAddTag() != 0)
                  {
                     string info = Driver.ResultCodeDescription;

                     Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", info);
                     StatusInfo(info);
                  }
                  else
                  {
                     Log.Debug("ИНН  Плательщика (тег 1228 из состава тега 1256) успешно присвоен.");
                  }
               }

               // TagNumber has to be set back to 1256 because the nested tags overwrote it, and
               // FNSendSTLVTag sends the container by that number.
               Driver.TagNumber = 1256;
               Driver.FNSendSTLVTag();
            }

            // Если в документе присружствует поле "Признак интернет-расчетов" то назначаем тег 1125
            if (receipt.Internet)
            {
               // Tag 1125 is sent as a byte with value 1 only when Internet is true; otherwise the
               // tag is not sent at all.
               Driver.TagNumber = 1125;
               Driver.TagType = (int)FFDTagType.Byte;
               Driver.TagValueInt = 1;

               if (Driver.FNSendTag() != 0)
               {
                  string info = Driver.ResultCodeDescription;

                  Log.Warning("");
                  Log.Warning("При попытке установить признак интернет-расчета (тег 1125) ошибка: {Info}", info);
                  StatusInfo(info);
               }
            }

            // Указываем место расчетов (отеля) - если включен признак интернет-расчетов - то это обязательный к заполнению тег 1187
            if (receipt.Internet && !string.IsNullOrEmpty(receipt.PaymentsPlace))
            {
               // Tag 1187 needs both Internet and a non-empty PaymentsPlace; if the place is
               // missing the tag is silently omitted.
               Driver.TagNumber = 1187;
               Driver.TagType = (int)FFDTagType.String;
               Driver.TagValueStr = receipt.PaymentsPlace;

               if (Driver.FNSendTag() != 0)
               {
                  string info = Driver.ResultCodeDescription;

                  Log.Warning("");
                  Log.Warning("При попытке указать место расчетов (тег 1187) ошибка: {Info}", info);
                  StatusInfo(info);
               }
            }

            // Если в чеке Услуги есть email гостя или тел. и email для передачи в ОФД
            if (!string.IsNullOrEmpty(receipt.ConsumerAddress) && receipt.ConsumerAddress.Length > 0)
            {
               // The whole ConsumerAddress string is first sent as the customer contact, whatever
               // it contains.
               Driver.CustomerEmail = receipt.ConsumerAddress;
               // The retry applies only when the register answers with the phone-or-email-only
               // error and Internet is set. The address is split on spaces and only the first part
               // is sent again. Example: a phone and an email separated by one space leave just
               // the phone. A single-part address is not retried.
               if ((Driver.FNSendCustomerEmail() == (int)ECRAnswerError.TagMustOnlyPhoneOrEmail) && receipt.Internet)
               {
                  string[] strings = receipt.ConsumerAddress.Trim().Split(' ');
                  if (strings.Length > 1)
                  {
                     Log.Warning("При заполнении тега 1008 получили ошибку 51, требуется использовать либо номер телефона, либо email");
                     Log.Warning("Будет использован: {X}", strings[0]);

                     Driver.CustomerEmail = strings[0];
                     Driver.FNSendCustomerEmail();
                  }
               }

               // Electronic-only receipts need a table write under the admin password. Afterwards
               // the cashier password must be restored before the items are registered. A password
               // that cannot be parsed cancels the open check and aborts.
               if (receipt.IsEReceipt)
               {
                  // pass holds first the admin and then the cashier password; both come from
                  // integer parsing of the receipt fields Na and Nu.
                  int pass;
                  if (int.TryParse(receipt.Na, out pass))
                  {
                     Driver.Password = pass;
                  }
                  else
                  {
                     receipt.JobResult = "Некорректный пароль администратора!";
                     Log.Error("Некорректный пароль администратора!");
                     // The check is already open at this point, so it is cancelled before
                     // returning to leave the register without a pending document.
                     Driver.CancelCheck();

                     return false;
                  }

                  // Table, row, field and value must all be set before GetFieldStruct and
                  // WriteTable, which read these driver properties; the value 1 is the one the
                  // existing comment marks as electronic-only.
                  Driver.TableNumber = 17;
                  Driver.RowNumber = 1;
                  Driver.FieldNumber = 7;
                  Driver.ValueOfFieldInteger = 1;  //  True только Электрон чек

                  // A failure to read the field structure is only logged; WriteTable is attempted
                  // anyway.
                  if (Driver.GetFieldStruct() != 0)
                  {
                     Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}",
                                 Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                  }

                  if (Driver.WriteTable() != 0)
                  {
                     Log.Warning("Проблемы при назнаении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}",
                                 Driver.ResultCode, Driver.ResultCodeDescription);
                  }

                  // The cashier password must be active again before items are registered; if it
                  // cannot be parsed the open check is cancelled just as for the admin password.
                  if (int.TryParse(receipt.Nu, out pass))
                  {
                     Driver.Password = pass;
                  }
                  else
                  {
                     receipt.JobResult = "Некорректный пароль кассира!";
                     Log.Error("Некорректный пароль кассира!");
                     Driver.CancelCheck();

                     return false;
                  }
               }

               // ResultCode holds the result of whichever driver call ran last in this block,
               // which is the table write or the password switch on the electronic path, not
               // necessarily the contact send.
               if (Driver.ResultCode != 0)
               {
                  Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}",
                              Driver.ResultCode, Driver.ResultCodeDescription);
               }
            }

            //   Печатаем в чеке все услуги из Receipt'а
            decimal TotalSpoolAmount = 0;
            // itemNum counts every item, skipped ones included, so the number in error messages
            // matches the item's position in Items. Example: if item 2 is skipped, the next one is
            // still reported as number 3.
            int itemNum = 0;

            foreach (var item in receipt.Items)
            {
               itemNum++;

               decimal priceLine = item.Price;

               // An item with zero or negative price is skipped and JobResult is set, but the loop
               // goes on; if later steps succeed the check still closes and the method returns
               // true without that line.
               if (priceLine <= 0)
               {
                  receipt.JobResult = $"Получена нулевая либо отрицательная цена на услугу {item.Item}!";
                  Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", priceLine, item.Item);
                  continue;
               }


               // Входящие параметры для вызова FNOperation нужно установить в dr.SetQuantity(), dr.SetMeasureUnit() и т.д.)
               // снача  Устанавливаем единицу измерения в штуках (признак предмета расчета) и количество услуг равным единице
               if (ShtrihConfig.FFD.Equals("1.0") || ShtrihConfig.FFD.Equals("1.05"))
               {
                  Log.Debug("В настройках указан ФФД: {X}, поэтому MeasureUnit не будет использоваться (только для ФФД 1.2 и выше)", ShtrihConfig.FFD);
               }
               else
               {
                  int res = item.MeasurementUnit;
                  Driver.MeasureUnit = res;

                  // The text unit is used only when the numeric unit is 0 and the text parses as
                  // an integer after trimming spaces. Example: MeasurementUnit 0 and text " 12 "
                  // give 12. If parsing fails, TryParse leaves res at 0 and the log shows 0.
                  if ((item.MeasurementUnit == 0) && !string.IsNullOrEmpty(item.UnitMeasurementStr) && int.TryParse(item.UnitMeasurementStr.Trim(' '), out res))
                  {
                     Driver.MeasureUnit = res;
                  }

                  Log.Debug("Так как используется ФФД: {X}, то MeasureUnit (это актуально для ФФД 1.2 и выше) присвоен {R}", ShtrihConfig.FFD, res);
               }

               // Name, price and quantity are input registers for FNOperation further down; they
               // must be set for each item before that call.
               Driver.StringForPrinting = item.Item;
               Driver.Price = priceLine;
               Driver.Quantity = item.Quantity;
               TotalSpoolAmount += priceLine * (decimal)item.Quantity;


               // Operation codes 1 and 2 bypass SetTax and use the configured default tax number
               // directly.
               if (item.OperationCode == 1 || item.OperationCode == 2)
               {  // при возврате предоплаты или платежа - загоняем в последовательность налогов по умолчанию - задаваемую в настройках драйвера
                  Log.Information("Назначаем позицию налога №: {TaxTypeNumber} для Аванса", ShtrihConfig.VatDefault);
                  Driver.Tax1 = ShtrihConfig.VatDefault;     // в драйвере FPTR - VATDefault
               }
               else
               {
                  // The prepayment rate is requested only when UseFullPrepaymentNDS is on and the
                  // item is operation 4 or the receipt method is "prepayment". Example: op 0 with
                  // method "prepayment" and the option on yields true; the same with the option
                  // off yields false.
                  bool useClearRate = (item.OperationCode == 4 || (receipt.PaymentMethod != null && receipt.PaymentMethod.Equals("prepayment"))) &&
                                      ShtrihConfig.UseFullPrepaymentNDS;

                  SetTax(item.NDSPrint, useClearRate, false);
               }


               // Sets tag 1214, the payment method. This value can be overwritten below by the
               // receipt's PaymentMethod and by the Jalrevex source.
               switch (item.OperationCode)
               {
                  // Платеж = зачет аванса/предоплаты
                  case 0:
                  case 5:
                     Driver.PaymentTypeSign = 4;
                     break;

                  // Возврат выданного аванса/предоплаты
                  case 4:
                     Driver.PaymentTypeSign = 2;
                     break;

                  // For codes 1 and 2 PaymentTypeSign is not set here, so it keeps whatever the
                  // driver already holds, for example the previous item's value.
                  case 1:
                  case 2:
                     break;

                  // Задаем способ расчета по умолчанию
                  default:
                     Driver.PaymentTypeSign = 4;
                     break;
               }

               // #### Определяем признак способа расчета (тег 1214) - по признакам чека, полная предоплата, предоплата, полный платеж!
               if (receipt.PaymentMethod != null)
               {
                  // The receipt-level method overrides the per-item switch above. "fullPrepayment"
                  // or "prepayment" turns any item into sign 2, including codes 1 and 2.
                  if (receipt.PaymentMethod.Equals("fullPrepayment") || receipt.PaymentMethod.Equals("prepayment"))
                  {
                     Driver.PaymentTypeSign = 2;
                  }
               }

               if (receipt.PaymentMethod != null)
               {
                  // Comparisons use ordinal string Equals, so only the exact spelling
                  // "finalsettlement" sets sign 4 here; another case or spelling leaves the
                  // earlier value.
                  if (receipt.PaymentMethod.Equals("finalsettlement"))
                  {
                     // если в чеке есть финальные расчеты - но без фракций - то на этот случай
                     // для одной услуги 
                     Driver.PaymentTypeSign = 4;
                  }
               }

               // Chooses the payment object sign, tag 1212, per operation code; later checks below
               // can still replace it.
               switch (item.OperationCode)
               {
                  // установка БВО для обычного чека
                  case 0:
                  case 5:
                     // The name is mapped only when the item has no numeric id yet and a
                     // PaymentObject string. The id found is written back into the item. Example:
                     // "service" gives 4, "resortFee" 18, "commodityWithMarking" 33.
                     if (item.PaymentObjectId == 0)
                     {
                        if ((item.PaymentObject?.Length ?? 0) > 0)
                        {
                           switch (item.PaymentObject)
                           {
                              case "commodity":
                                 item.PaymentObjectId = 1;
                                 break;

                              case "excise":
                                 item.PaymentObjectId = 2;
                                 break;

                              case "job":
                                 item.PaymentObjectId = 3;
                                 break;

                              case "service":
                                 item.PaymentObjectId = 4;
                                 break;

                              case "gamblingBet":
                                 item.PaymentObjectId = 5;
                                 break;

                              case "gamblingPrize":
                                 item.PaymentObjectId = 6;
                                 break;

                              case "lottery":
                                 item.PaymentObjectId = 7;
                                 break;

                              case "lotteryPrize":
                                 item.PaymentObjectId = 8;
                                 break;

                              case "intellectualActivity":
                                 item.PaymentObjectId = 9;
                                 break;

                              case "payment":
                                 item.PaymentObjectId = 10;
                                 break;

                              case "agentCommission":
                                 item.PaymentObjectId = 11;
                                 break;

                              case "composite":
                                 item.PaymentObjectId = 12;
                                 break;

                              case "another":
                                 item.PaymentObjectId = 13;
                                 break;

                              case "proprietaryLaw":
                                 item.PaymentObjectId = 14;
                                 break;

                              case "nonOperatingIncome":
                                 item.PaymentObjectId = 15;
                                 break;

                              case "otherContributions":
                                 item.PaymentObjectId = 16;
                                 break;

                              case "merchantTax":
                                 item.PaymentObjectId = 17;
                                 break;

                              case "resortFee":
                                 item.PaymentObjectId = 18;
                                 break;

                              case "deposit":
                                 item.PaymentObjectId = 19;
                                 break;

                              case "consumption":
                                 item.PaymentObjectId = 20;
                                 break;

                              case "soleProprietorCPIContributions":
                                 item.PaymentObjectId = 21;
                                 break;

                              case "cpiContributions":
                                 item.PaymentObjectId = 22;
                                 break;

                              case "soleProprietorCMIContributions":
                                 item.PaymentObjectId = 23;
                                 break;

                              case "cmiContributions":
                                 item.PaymentObjectId = 24;
                                 break;

                              case "csiContributions":
                                 item.PaymentObjectId = 25;
                                 break;

                              case "casinoPayment":
                                 item.PaymentObjectId = 26;
                                 break;

                              case "fundsIssuance":
                                 item.PaymentObjectId = 27;
                                 break;

                              case "exciseWithoutMarking":
                                 item.PaymentObjectId = 30;
                                 break;

                              case "exciseWithMarking":
                                 item.PaymentObjectId = 31;
                                 break;

                              case "commodityWithoutMarking":
                                 item.PaymentObjectId = 32;
                                 break;

                              case "commodityWithMarking":
                                 item.PaymentObjectId = 33;
                                 break;

                              // An unknown name leaves PaymentObjectId at 0; only a warning is
                              // written and the 0 is passed to the driver below.
                              default:
                                 {
                                    Log.Warning("Получен необрабатываемый код предмета расчета (тег 1212): " + item.PaymentObject);
                                    break;
                                 }
                           }
                           Log.Debug("Назначен Id = {Id} для Предмета расчета: {Pm}", item.PaymentObjectId, item.PaymentObject);
                        }
                     }

                     // The id goes to the driver even when it is still 0, which triggers the error
                     // log after registration.
                     Driver.PaymentItemSign = item.PaymentObjectId;
                     break;


                  // установка БПР для Возврата аванса
                  case 4:
                     // A refund of an issued advance is always registered with the "payment"
                     // object, whatever the item carries.
                     Driver.PaymentItemSign = (int)FFDPaymentObject.payment;
                     break;

                  case 1:
                  case 2:
                     break;

                  // устанавливаем условие по умолчанию
                  default:
                     // Any code not listed takes the configured default object.
                     Driver.PaymentItemSign = ShtrihConfig.PaymentObjectDef;
                     break;
               }

               // #### Так как в ведро приходят услуги с 0 налогом, а так как ККТ считает, что если указан предмет расчета 
               //      (тег 1212) и не указан способ расчета (тег 1214), то этот товар не является услугой, а предметом расчета!
               //      то принудительно меняем это 
               if (receipt.PaymentMethod != null)
               {
                  // For prepayment receipts the object is forced to "payment", replacing the
                  // per-code value chosen above.
                  if (receipt.PaymentMethod.Equals("fullPrepayment") || receipt.PaymentMethod.Equals("prepayment"))
                  {
                     if (!receipt.PaymentMethod.Equals("resortFee"))
                     {
                        Driver.PaymentItemSign = (int)FFDPaymentObject.payment;
                     }
                  }
               }

               // The resort fee check runs after the prepayment override, so an item with id 18 or
               // name "resortFee" is registered as 18 even on a prepayment receipt.
               if (item.PaymentObjectId == 18 || (!string.IsNullOrEmpty(item.PaymentObject) && item.PaymentObject.Equals("resortFee")))
               {
                  Driver.PaymentItemSign = 18;
                  Log.Debug("Тэгу (1212) Признак предмета расчета присвоин: Курортный сбор (18)");
               }

               // Checked last, so an item with a marking hex code ends up as 33 even if the resort
               // fee or prepayment rules set something else.
               if (!string.IsNullOrEmpty(item.MarkingCodeHex) && item.PaymentObjectId != 33)
               {
                  // если у нас передается код маркировки - принудительно назначаем Тэг товара в чеке - ТОВАР МАРКИРОВАННЫЙ: 
                  Driver.PaymentItemSign = 33;
                  Log.Debug("Так как у нас передается код маркировки, но тэг (1212) не равен 33, то принудительно выставляем тег 1212 - Маркированный товар (33)!");
               }


               // A failed registration cancels the open check and aborts the receipt. JobResult
               // records the reason.
               if (Driver.FNOperation() != 0)
               {
                  string strinfo = Driver.ResultCodeDescription;
                  string s = $"Проблемы при регистрации услуги № {itemNum} причина: [{Driver.ResultCode}]  {strinfo}";

                  Log.Warning("Проблемы при регистрации услуги № {I} причина: [{ResultCode}]  {ResultCodeDescription}",
                              itemNum, Driver.ResultCode, strinfo);

                  StatusInfo(s);
                  receipt.JobResult = strinfo;
                  Driver.CancelCheck();
                  return false;
               }


               // #### Если у нас передается код маркировки тогда
               if (item.MarkingCodeType > 0)
               {
                  // When only the raw marking code is present, GS separators are inserted and the
                  // code is converted to hex. An invalid format cancels the open check and
                  // aborts.
                  if (string.IsNullOrEmpty(item.MarkingCodeHex) && !string.IsNullOrEmpty(item.MarkingCode))
                  {
                     // Used only when no hex form is given: separators are inserted according to
                     // the code type, and checkCodeStatus reports whether the code fits that type.
                     string newMarkingCode = IFiscalPrinter.SetGSInMarkingCode(item.MarkingCode, (MarkingCodeType)item.MarkingCodeType, out bool checkCodeStatus);

                     if (!checkCodeStatus)
                     {
                        receipt.JobResult = "Ошибочный формат кода маркировки!";
                        Driver.CancelCheck();

                        return false;
                     }

                     // The hex form is stored back into the item, so a later pass over the same
                     // receipt skips the conversion.
                     item.MarkingCodeHex = PMSTool.ASCIIStringToHexString(newMarkingCode);

                     Log.Debug("Код маркировки: {X} преобразован к: {Y}", item.MarkingCode, item.MarkingCodeHex);
                  }

                  // The marking code is sent to the register in hex form.
                  Driver.BarcodeHex = item.MarkingCodeHex;
                  // A rejected marking code cancels the open check and aborts the receipt, so the
                  // item is not sold without it.
                  if (Driver.FNSendItemBarcode() != 0)
                  {
                     // Код ошибки (тег 2106)
                     //	  Устанавливается автоматически драйвером
                     //	  Для тегов типа 33 (двоичный) – устанавливается независимо от значения поля Печать
                     // Код результата обработки реквизита (тег 2502, байт 1)
                     //	0 – успешная обработка реквизита
                     //	1 – ошибка обработки реквизита (считывание штрих-кода, запись в ФП, драйвер не смог произвести вывод на печать штрих-кода определенного типа и записать его в ФП)
                     //	2 – штрих-код не поддерживается драйвером, либо превышает разрешенную длину (драйвер передаст штрих-код в ФР, который вернет ошибку) 
                     //	или тег 2016 не является двоичным
                     //	3 – неверный контрольный код или длина штрих-кода в FS строке (ответе ФР).
                     // Код типа символики штрих-кода (тег 2502, байт 2):
                     //   2 – DataMatrix

                     int ires = Driver.ResultCode;
                     string s = Driver.ResultCodeDescription;

                     Log.Debug("В чек добавлена информация о коде маркировки: Результат проверки сведений о товаре (тег 2016) = {X} - {Y}", ires, s);
                     Log.Debug(Environment.NewLine);
                     Log.Debug("Код маркировки: {X}", item.MarkingCodeHex);
                     // The driver's description of the rejection becomes JobResult before the
                     // check is cancelled.
                     receipt.JobResult = s;
                     Driver.CancelCheck();
                     return false;
                  }
               }


               //  Назначаем суммы платежа на первой строке чека регистрации
               Driver.Summ1 = 0.0M;
               // All sixteen sums are cleared on every item so that only the one chosen by the
               // switch below is non-zero when the check is closed.
               Driver.Summ2 = 0.0M;
               Driver.Summ3 = 0.0M;
               Driver.Summ4 = 0.0M;
               Driver.Summ5 = 0.0M;
               Driver.Summ6 = 0.0M;
               Driver.Summ7 = 0.0M;
               Driver.Summ8 = 0.0M;
               Driver.Summ9 = 0.0M;
               Driver.Summ10 = 0.0M;
               Driver.Summ11 = 0.0M;
               Driver.Summ12 = 0.0M;
               Driver.Summ13 = 0.0M;
               Driver.Summ14 = 0.0M;
               Driver.Summ15 = 0.0M;
               Driver.Summ16 = 0.0M;

               // Uses the same rule as the amount check at the start: the receipt total, or the
               // first item's TotalSumBySno when UseSno is on and it is positive.
               decimal msum = receipt.TotalSum;

               if (ShtrihConfig.UseSno && receipt.Items[0].TotalSumBySno > 0)
               {
                  msum = receipt.Items[0].TotalSumBySno;
               }

               // The full amount goes into one sum slot by close type. Example: total 5000 with
               // Cash puts 5000 in Summ1 and leaves the rest at 0. Value 25 maps to Summ14, and
               // any other value leaves all sums 0. The block runs for every item, so the last
               // item's pass decides what FNCloseCheckEx reads.
               switch (receipt.TypeClosePayment)
               {
                  case (int)TypeClosePayment.Cash:
                     Driver.Summ1 = msum;
                     break;

                  case (int)TypeClosePayment.Electronically:
                     Driver.Summ2 = msum;
                     break;

                  case (int)TypeClosePayment.Supply:
                     Driver.Summ3 = msum;
                     break;

                  case (int)TypeClosePayment.Subsequent:
                     Driver.Summ4 = msum;
                     break;

                  case (int)TypeClosePayment.Other:
                     Driver.Summ5 = msum;
                     break;

                  case (int)TypeClosePayment.Setoff:
                     Driver.Summ6 = msum;
                     break;

                  case (int)TypeClosePayment.CommitmentOfDebt7:
                     Driver.Summ7 = msum;
                     break;

                  case (int)TypeClosePayment.CommitmentOfDebt8:
                     Driver.Summ8 = msum;
                     break;

                  case (int)TypeClosePayment.CommitmentOfDebt9:
                     Driver.Summ9 = msum;
                     break;

                  case 25:
                     Driver.Summ14 = msum;
                     break;
               }

               //  Обнулим остальные суммы (чтобы не было мусора)
               Driver.RoundingSumm = 0;
               // Tax totals and rounding are zeroed so the register computes taxes itself at close
               // instead of using values left over in the driver.
               Driver.TaxValue1 = 0.0M;
               Driver.TaxValue2 = 0.0M;
               Driver.TaxValue3 = 0.0M;
               Driver.TaxValue4 = 0.0M;
               Driver.TaxValue5 = 0.0M;
               Driver.TaxValue6 = 0.0M;

               // Every item gets the same tax system, derived once from the first item before the
               // loop.
               Driver.TaxType = GetShtrihSno(fntax);

               // Clearing the text stops the item name from being printed again by a later driver
               // call that prints StringForPrinting.
               Driver.StringForPrinting = "";

               // #### Назначаем Тэг чека АГЕНТ
               if (item.SupplierInfo != null)
               {
                  //     Назначаем необязательные реквизиты Документа Гость Услуги - Тэг чека АГЕНТ
                  Driver.TagNumber = 1222;
                  // Agent tags are taken from the item's own supplier data when it has any; each
                  // tag is sent after FNOperation so it belongs to the current line, and failures
                  // are only logged.
                  Driver.TagType = (int)FFDTagType.Byte;
                  // Only the exact value "commissionAgent" selects the commission agent type; any
                  // other text, including a different case, selects "another".
                  Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another;

                  if (Driver.FNSendTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;

                     Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", info);
                     StatusInfo(info);
                  }

                  //     Назначаем необязательные реквизиты Документа Гость Услуги - ИНН Поставщика
                  Driver.TagNumber = 1226;
                  Driver.TagType = (int)FFDTagType.String;
                  // The supplier INN is sent as it is, whether or not it is set on the supplier
                  // object.
                  Driver.TagValueStr = item.SupplierInfo.Inn;

                  if (Driver.FNSendTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;

                     Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", info);
                     StatusInfo(info);
                  }

                  Driver.TagNumber = 1224;
                  // The container 1224 is opened even when AgentPrintOnlyINN is set; in that case
                  // it is sent below with no nested phone or name.
                  Driver.FNBeginSTLVTag();

                  if (!ShtrihConfig.AgentPrintOnlyINN)
                  {
                     //     Телефон Поставщика (тело тега 1171 из состава тега 1224)
                     Driver.TagNumber = 1171;
                     Driver.TagType = (int)FFDTagType.String;
                     Driver.TagValueStr = item.SupplierInfo.HotelPhone;

                     if (Driver.FNAddTag() != 0)
                     {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", info);
                        StatusInfo(info);
                     }
                  }

                  if (!ShtrihConfig.AgentPrintOnlyINN)
                  {
                     //     Наименование Поставщика (тело тега 1225 из состава тега 1224)
                     Driver.TagNumber = 1225;
                     Driver.TagType = (int)FFDTagType.String;
                     Driver.TagValueStr = item.SupplierInfo.Name;

                     if (Driver.FNAddTag() != 0)
                     {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", info);
                        StatusInfo(info);
                     }
                  }

                  // The nested tags changed TagNumber, so it is set back to 1224 before the
                  // container is sent for the current line.
                  Driver.TagNumber = 1224;
                  if (Driver.FNSendSTLVTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;
                     Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", info);
                     StatusInfo(info);
                  }

                  Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика / )");
               }
               //
               // При работе с локальным агентом - данные поставщика берутся из реквизитов отеля
               else if (ShtrihConfig.JalrevexUseDefaultAgent && !string.IsNullOrEmpty(receipt.HotelName))
               {
                  //
                  //     Назначаем необязательные реквизиты Документа Гость Услуги - Тэг чека АГЕНТ
                  Driver.TagNumber = 1222;
                  // This branch uses the hotel data from the receipt and runs only for items
                  // without SupplierInfo, when JalrevexUseDefaultAgent is on and HotelName is not
                  // empty.
                  Driver.TagType = (int)FFDTagType.Byte;
                  Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another;

                  if (Driver.FNSendTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;

                     Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", info);
                     StatusInfo(info);
                  }

                  //     Назначаем необязательные реквизиты Документа Гость Услуги - ИНН Поставщика
                  Driver.TagNumber = 1226;
                  Driver.TagType = (int)FFDTagType.String;
                  // The INN comes from the receipt, not from the item, so every item in this
                  // branch gets the same supplier INN.
                  Driver.TagValueStr = receipt.HotelInn;

                  if (Driver.FNSendTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;

                     Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", info);
                     StatusInfo(info);
                  }

                  Driver.TagNumber = 1224;
                  // Same container rule as above: opened in every case, filled with phone and name
                  // only when AgentPrintOnlyINN is off.
                  Driver.FNBeginSTLVTag();

                  if (!ShtrihConfig.AgentPrintOnlyINN)
                  {
                     //     Телефон Поставщика (тело тега 1171 из состава тега 1224)
                     Driver.TagNumber = 1171;
                     Driver.TagType = (int)FFDTagType.String;
                     Driver.TagValueStr = receipt.HotelPhone;

                     if (Driver.FNAddTag() != 0)
                     {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", info);
                        StatusInfo(info);
                     }
                  }

                  if (!ShtrihConfig.AgentPrintOnlyINN)
                  {
                     // Наименование Поставщика (тело тега 1225 из состава тега 1224)
                     Driver.TagNumber = 1225;
                     Driver.TagType = (int)FFDTagType.String;
                     Driver.TagValueStr = receipt.HotelName;

                     if (Driver.FNAddTag() != 0)
                     {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", info);
                        StatusInfo(info);
                     }
                  }

                  // Reset for the same reason as in the supplier branch: the nested tags left
                  // TagNumber at 1225 or 1171.
                  Driver.TagNumber = 1224;
                  if (Driver.FNSendSTLVTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;
                     Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", info);
                     StatusInfo(info);
                  }

                  Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика / ) для локального Агента.");
               }


               // #### Назначаем Тэг 1265 (Отраслевой реквизит) из нескольких счетных тегов:
               //            1262 Идентификатор ФОИВ - 030 (Номер приказа Роспотребнадзора № 1944 от 21.11.23)
               //            1263 Дата документа основания - 21.11.2023
               //            1264 Номер документа основания - 1944
               //            1265 Значение отраслевого реквизита - Единый-Код-маркировки/УИД

               if (!string.IsNullOrEmpty(item.MarkingCodeUUID))
               {
                  // ### тег 1262 (Идентификатор ФОИВ) - 030 (Номер приказа Роспотребнадзора № 1944 от 21.11.23)
                  Driver.TagNumber = 1262;     // 1262
                  // Tags 1262 to 1265 are sent only for items with a MarkingCodeUUID, in this
                  // order. The first three carry the fixed values named in the comment above, and
                  // the last carries the item's own UUID.
                  Driver.TagType = (int)FFDTagType.String;
                  Driver.TagValueStr = "030";

                  if (Driver.FNSendTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;
                     Log.Warning("При попытке назначить тег 1262 (Идентификатор ФОИВ) ошибка: {Info}", info);
                     StatusInfo(info);
                  }


                  // ### тег 1263 (Дата документа основания) - 21.11.2023
                  Driver.TagNumber = 1263;     // 1263
                  Driver.TagType = (int)FFDTagType.String;
                  Driver.TagValueStr = "21.11.2023";

                  if (Driver.FNSendTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;
                     Log.Warning("При попытке назначить тег 1263 (Дата документа основания) ошибка: {Info}", info);
                     StatusInfo(info);
                  }


                  // ### тег 1264 (Номер документа основания) - 1944
                  Driver.TagNumber = 1264;     // 1264
                  Driver.TagType = (int)FFDTagType.String;
                  Driver.TagValueStr = "1944";

                  if (Driver.FNSendTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;
                     Log.Warning("При попытке назначить тег 1264 (Номер документа основания) ошибка: {Info}", info);
                     StatusInfo(info);
                  }


                  // ### тег 1265 (Значение отраслевого реквизита) - Единый-Код-маркировки/УИД
                  Driver.TagNumber = 1265;     // 1265
                  Driver.TagType = (int)FFDTagType.String;
                  // Only this tag changes from item to item; the three before it are the same for
                  // every item.
                  Driver.TagValueStr = item.MarkingCodeUUID;

                  if (Driver.FNSendTagOperation() != 0)
                  {
                     string info = Driver.ResultCodeDescription;
                     Log.Warning("При попытке назначить тег 1265 (Значение отраслевого реквизита) ошибка: {Info}", info);
                     StatusInfo(info);
                  }
               }

               //####
               if (receipt.Source.Equals("Jalrevex"))
               {
                  // For source "Jalrevex" the driver's 1214 sign is set from the item's
                  // PaymentMethod; this runs after FNOperation, and the log line below shows this
                  // value.
                  Driver.PaymentTypeSign = item.PaymentMethod;
               }

               Log.Debug("В итоге для услуги № {itemNum}  {A} назначен тег 1212 (PaymentObjectId) = {I}, 1214 (OperationCode) = {P}",
                         itemNum, item.Item, Driver.PaymentItemSign, Driver.PaymentTypeSign);


               // A zero object sign is only logged at this point; the line has already been
               // registered.
               if (Driver.PaymentItemSign == 0)
               {
                  Log.Error("Тег 1212 НЕ МОЖЕТ БЫТЬ РАВЕН 0!!! В логе это PaymentObjectId в логе DrvFR.log это TDrvFR Set_PaymentItemSign: 0 (ARTIKEL.SignOfSubjCalc)");
               }
            }


            //#### Печатаем если необходимо расшифровку по гостю (ФИО и даты и время прибывания)
            if (ShtrihConfig.PrintGuestInfoOnCheck)
            {
               // The guest blocks, the custom text and the QR block below print after all items
               // and before the close, so they appear inside the fiscal check.
               PrintGuestInfoOnCheck(ref receipt);
            }

            //#### Печатаем если необходимо расшифровку по периодам проживания гостя
            if (ShtrihConfig.PrintGuestPeriodsInfoOnCheck && receipt.GuestPeriodsInfo != null)
            {
               // Needs both the setting and non-null period data; with null GuestPeriodsInfo the
               // block is skipped even when enabled.
               PrintGuestPeriodsInfoOnCheck(ref receipt);
            }

            //#### Печатаем после всех реквизитов пользовательский текст кассиру в room.extra
            if (receipt.PreItems != null && receipt.PreItems.Length > 0)
            {
               // Runs only for a non-empty PreItems array.
               PrintCustomTextInCheck(ref receipt);
            }

            //#### Печатаем QR коды QrCodeID[i]
            if (receipt.QrCodeID != null && receipt.QrCodeID.Length > 0 && receipt.QrCodeID[0].Length > 0)
            {
               // The QR block needs a non-empty array whose first entry is a non-empty string;
               // later entries are not checked here.
               PrintQrIdsInfoOnCheck(ref receipt);
            }

            // Закрываем документ
            if (Driver.FNCloseCheckEx() != 0)
            {
               // A failed close does not cancel the check here; it only sets the result flag to
               // false and passes the driver description to JobResult.
               string info = Driver.ResultCodeDescription;
               string s = $"Ошибка при закрытии чека платежа: [{Driver.ResultCode}]  {info}";

               Log.Warning("Ошибка при закрытии чека платежа: [{ResultCode}]  {ResultCodeDescription}",
                           Driver.ResultCode, info);

               StatusInfo(s);
               receipt.JobResult = info;
               bPaymentFn1_2 = false;
            }
            else
            {
               // The document time comes from the local clock at the moment the close returns,
               // formatted with the shared document format, not read back from the register.
               string docDT = DateTime.Now.ToString(IFiscalPrinter.documentDateTimeFormat);

               Log.Debug("Номер ФПД: {Fp} ФД: {Fd} Дата: {DT}", Driver.FiscalSignAsString, Driver.DocumentNumber, docDT);

               // Number and fiscal sign are read from the driver right after a successful close,
               // and the caller reads them from the receipt.
               receipt.FiscalDocNumber = Driver.DocumentNumber;
               receipt.DocumentFiscalSign = Driver.FiscalSignAsString;
               receipt.DocumentDateTime = docDT;

               if (ShtrihConfig.UseWebKassa)
               {
                  // With UseWebKassa on, GetFiscalDataFromTable2 reads further fiscal data into
                  // the receipt after the basic fields are filled.
                  GetFiscalDataFromTable2(ref receipt);
               }
            }
         }
         catch (Exception excp)
         {
            // Any exception in the sequence ends here; its message is appended to a fixed text in
            // JobResult.
            receipt.JobResult = "Ошибка при обработке чека Платежа! " + excp.Message;
            Log.Error(excp, "Ошибка при обработке чека Платежа! {@receipt}", receipt);
            // CancelCheck is called whether or not a check was opened before the exception.
            Driver.CancelCheck();

            bPaymentFn1_2 = false;
         }
         finally
         {
            if (LastMarkingIsUsed)
            {  // Обязательно завершаем сеанс проверки алкогольной продукции, то есть очищаем буфер ответа от алкогольного кода!
               // Runs on success, on every early return and after an exception, so the marking
               // buffer is cleared whenever marked items were present.
               Driver.FNMarkingClearBuffer();
            }
         }
         // Early failure paths return false before this point; only the close result or the catch
         // block decides what is returned here.
         return bPaymentFn1_2;
      }


      #endregion Методы класса
   }
}
