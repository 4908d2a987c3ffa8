/*
 * Handles promo codes. SubmitPromo normalizes and validates the code locally, marks the request
 * busy and sends it. ApplyPromoResult clears the busy flag and shows the server's reply, and
 * ClearPromo resets the window.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Obvera
{
    public partial class OnlineWorld
    {
        void ClearPromo()
        {
            promoOpen = promoBusy = promoSuccess = false;
            promoCode = promoMessage = "";
            promoScroll = Vector2.zero;
        }

        void ApplyPromoResult(ServerMessage message)
        {
            promoBusy = false;
            promoSuccess = message.success;
            promoMessage = message.message ?? "";
            promoScroll = Vector2.zero;
            if (message.success) worldAudio.GoldPickup();
        }

        void SubmitPromo()
        {
            // Nothing is sent while a request is pending, with no socket, or without a local id.
            if (promoBusy || socket == null || LocalId is null) return;
            // The code is trimmed and upper-cased before checking, so " abc12 " becomes "ABC12"
            // and passes. Only 5 to 32 Latin letters or digits are accepted.
            promoCode = promoCode.Trim().ToUpperInvariant();
            promoSuccess = false;
            if (!Regex.IsMatch(promoCode, @"\A[A-Z0-9]{5,32}\z"))
            {
                promoMessage = "Введите от 5 до 32 латинских букв и цифр.";
                return;
            }
            // promoBusy stays true until ApplyPromoResult clears it.
            promoBusy = true;
            promoMessage = "Проверяем промокод…";
            socket.Send(JsonUtility.ToJson(new PromoIntent { code = promoCode }));
        }
    }
}
