using System;
using System.Text;
using Search.Nodes;

namespace Search.Utils
{
  /// <summary>
  /// токенайзер. Токинайзер - это компонент лексического анализатора (лексера), который разбивает входящую строку
  /// на последовательность смысловых единиц языка (слов, пунктуаторов), именуемых токенами.
  /// </summary>
  internal class Tokenizer
  {
    private int _offset;
    private string _text;
    private char _cch;

    /// <summary>
    /// конструктор класса Tokenizer
    /// </summary>
    public Tokenizer()
    {
    }

    /// <summary>
    /// инициализация токинайзера заданным значением
    /// </summary>
    /// <param name="text">исходная строка, необходимая для разборки</param>
    public void Initialize(string text)
    {
      _text = text;
      _offset = 0;
      GetChar();
    }

    /// <summary>
    /// чтение символа из исходной строки, символы считываются последовательно по одному
    /// </summary>
    private void GetChar()
    {
      if (_text == null || _offset >= _text.Length)
      {
        _cch = '\0';
        return;
      }

      _cch = _text[_offset++];
    }

    /// <summary>
    /// определяет, является ли текущий символ разделителем цепочек символов
    /// </summary>
    private bool IsWhiteSymbol()
    {
      return _cch == ' ' || _cch == '\t' || _cch == '\r' || _cch == '\n';
    }

    /// <summary>
    /// пропустить разделители
    /// </summary>
    private void SkipWhitespace()
    {
      while (IsWhiteSymbol())
        GetChar();
    }

    /// <summary>
    /// определяет, является ли текущий символ символом группы слов
    /// </summary>
    private bool IsWordSymbol()
    {
      return _cch != '\0' && _cch != ' ' && _cch != '\t' && _cch != '\r' && _cch != '\n' &&
             _cch != '<' && _cch != '>' && _cch != '!' && _cch != '&' && _cch != '"' &&
             _cch != '=' && _cch != '^' && _cch != '~' && _cch != '`';
    }
    /// <summary>
    /// обработка очередной лексической лексемы, считывание очередной цепочки символов
    /// </summary>
    /// <param name="tokenValue">считанное значение цепочки символов</param>
    public TokenType NextToken(out string tokenValue)
    {
      tokenValue = "";
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      SkipWhitespace();
      switch (this._cch)
      {
        case '\0':
          return TokenType.Eot;
        case '"':
          GetChar();
          bool flag = false;
          while (_cch != '\0')
          {
            // Если кавычка
            if (_cch == '"')
            {
              GetChar();
              // Если нет дубликата, то заканчиваем
              if (_cch != '"')
              {
                flag = true;
                break;
              }

              sb.Append(_cch);
              GetChar();
            }
            // Если нет, просто добавляем
            else
            {
              if (_cch == ')')
                sb.Append('\\');
              sb.Append(_cch);
              GetChar();
            }
          }

          if (!flag)
          {
            throw new InvalidOperationException("Незакрытая кавычка в значении");
          }
          tokenValue = sb.ToString();
          return TokenType.Phrase;
        case '<':
        case '=':
        case '>':
          tokenValue = new string(this._cch, 1);
          GetChar();
          return TokenType.Prefix;
        case '~':
          sb.Append(this._cch);
          GetChar();
          return TokenType.Null;
        case '`':
          sb.Append(this._cch);
          GetChar();
          return TokenType.NotNull;
        case '^':
          sb.Append(this._cch);
          GetChar();
          return TokenType.Not;
        case '&':
          sb.Append(this._cch);
          GetChar();
          return TokenType.And;
        case '!':
          sb.Append(this._cch);
          GetChar();
          return TokenType.Or;
      }
      if (this._cch == ')')
        sb.Append('\\');
      sb.Append(this._cch);
      GetChar();
      while (this.IsWordSymbol())
      {
        sb.Append(this._cch);
        GetChar();
      }
      tokenValue = sb.ToString();
      return TokenType.Word;
    }
  }
}
